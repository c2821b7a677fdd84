// Substituto do acesso à base de dados do ERP da biblioteca KappsUtils: corre as instruções em PostgreSQL (Npgsql)
// em vez do SQL Server; tira o (NOLOCK) e passa "EXEC nome args" a "SELECT * FROM nome(args)".
using Npgsql;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace KappsUtils
{
    public static class cDatabase
    {
        public static DataTable ERP_RunQryWithResult(string sQuery, out string sMsg)
        {
            sMsg = "";
            DataTable dttable = new DataTable();
            try
            {
                using (NpgsqlConnection con = Ligacao())
                using (NpgsqlCommand cmd = new NpgsqlCommand(pConverteQuery(sQuery), con))
                using (NpgsqlDataReader rd = cmd.ExecuteReader())
                {
                    for (int i = 0; i < rd.FieldCount; i++)
                        dttable.Columns.Add(rd.GetName(i), rd.GetFieldType(i));
                    while (rd.Read())
                    {
                        object[] valores = new object[rd.FieldCount];
                        rd.GetValues(valores);
                        dttable.Rows.Add(valores);
                    }
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            return dttable;
        }

        public static void ERP_RunQryNoResult(string sQuery, out string sMsg)
        {
            sMsg = "";
            try
            {
                using (NpgsqlConnection con = Ligacao())
                using (NpgsqlCommand cmd = new NpgsqlCommand(pConverteQuery(sQuery), con))
                    cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        private static NpgsqlConnection Ligacao()
        {
            NpgsqlConnection con = new NpgsqlConnection("Host=" + cAppUtils.SERVIDOR + ";Database=" + cAppUtils.BD);
            con.Open();
            return con;
        }

        private static string pConverteQuery(string sQuery)
        {
            sQuery = sQuery.Replace("(NOLOCK)", "");
            return Regex.Replace(sQuery, @"^\s*EXEC\s+(\w+)\s*(.*)$", "SELECT * FROM $1($2)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }
    }
}
