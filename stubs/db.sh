#!/bin/bash
# Prepara o PostgreSQL que substitui o SQL Server do ERP: arranca o cluster se estiver parado, cria o utilizador
# $PGUSER (senha $PGPASSWORD) e a base de dados (1.º argumento, kapps por omissão) se faltarem; com --load carrega stubs/kapps.sql.
# Uso: PGUSER=kapps PGPASSWORD=kapps stubs/db.sh [base de dados] [--load]
set -e
cd "$(dirname "$0")"
PGUSER=${PGUSER:-kapps}
PGPASSWORD=${PGPASSWORD:-kapps}
BD=${1:-kapps}
command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
pg_lsclusters -h | grep -q online || pg_ctlcluster 15 main start
psql_postgres() { su postgres -c "psql -U postgres -v ON_ERROR_STOP=1 -qtAc \"$1\""; }
[ "$(psql_postgres "SELECT 1 FROM pg_roles WHERE rolname = '$PGUSER'")" = 1 ] || psql_postgres "CREATE ROLE $PGUSER LOGIN PASSWORD '$PGPASSWORD'"
[ "$(psql_postgres "SELECT 1 FROM pg_database WHERE datname = '$BD'")" = 1 ] || psql_postgres "CREATE DATABASE $BD OWNER $PGUSER"
if [ "$2" = "--load" ]; then
    PGPASSWORD=$PGPASSWORD PGOPTIONS="-c client_min_messages=warning" psql -h localhost -U "$PGUSER" -d "$BD" -v ON_ERROR_STOP=1 -q -f kapps.sql
fi
