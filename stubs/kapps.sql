-- Substituto, em PostgreSQL, das tabelas K-Apps na base de dados SQL Server do ERP: só o que src/Vendas.cs lê e escreve.
CREATE TABLE IF NOT EXISTS u_Kapps_Documents (
    Code text PRIMARY KEY,
    Orders int NOT NULL DEFAULT 0,
    Sales int NOT NULL DEFAULT 0,
    Purchase int NOT NULL DEFAULT 0,
    Internal int NOT NULL DEFAULT 0,
    Stock int NOT NULL DEFAULT 0,
    Transfer int NOT NULL DEFAULT 0,
    Entity text NOT NULL DEFAULT ''
);
CREATE OR REPLACE VIEW v_Kapps_Documents AS SELECT * FROM u_Kapps_Documents;

CREATE TABLE IF NOT EXISTS u_KApps_DossierLin (
    InternalStampDoc text NOT NULL DEFAULT '',
    StampBo text NOT NULL DEFAULT '',
    StampBi text NOT NULL DEFAULT '',
    StampLin text NOT NULL DEFAULT '',
    EntityNumber text NOT NULL DEFAULT '',
    DocNumber text NOT NULL DEFAULT '',
    ExternalDocNum text NOT NULL DEFAULT '',
    Ref text NOT NULL DEFAULT '',
    Description text NOT NULL DEFAULT '',
    Lot text NOT NULL DEFAULT '',
    Validade text NOT NULL DEFAULT '',
    Warehouse text NOT NULL DEFAULT '',
    WarehouseOut text NOT NULL DEFAULT '',
    Serial text NOT NULL DEFAULT '',
    Qty numeric NOT NULL DEFAULT 0,
    Qty2 numeric NOT NULL DEFAULT 0,
    QtyUM text NOT NULL DEFAULT '',
    Qty2UM text NOT NULL DEFAULT '',
    Status text NOT NULL DEFAULT 'A',
    Integrada text NOT NULL DEFAULT 'N',
    StampDocGer text NOT NULL DEFAULT '',
    DataIntegracao text NOT NULL DEFAULT '',
    HoraIntegracao text NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS u_Kapps_StockDocs (
    Stamp text PRIMARY KEY,
    DocumentName text NOT NULL DEFAULT '',
    DocDate timestamp NOT NULL DEFAULT localtimestamp,
    Syncr text NOT NULL DEFAULT 'N',
    Status text NOT NULL DEFAULT 'A'
);

CREATE TABLE IF NOT EXISTS u_Kapps_StockLines (
    OrigStampHeader text NOT NULL DEFAULT '',
    InternalStampDoc text NOT NULL DEFAULT '',
    Ref text NOT NULL DEFAULT '',
    Warehouse text NOT NULL DEFAULT '',
    Lot text NOT NULL DEFAULT '',
    Qty numeric NOT NULL DEFAULT 0,
    Syncr text NOT NULL DEFAULT 'N',
    Status text NOT NULL DEFAULT 'A',
    SyncrDate timestamp,
    SyncrUser text NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS u_KApps_TU1 (
    TU1F01 text,
    TU1KU1 text NOT NULL,
    TU1KU2 text NOT NULL,
    TU1KU3 text NOT NULL
);

CREATE TABLE IF NOT EXISTS Prices (
    Ref text PRIMARY KEY,
    Price numeric NOT NULL
);

CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp AS 'SELECT localtimestamp' LANGUAGE sql;
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement AS 'SELECT coalesce($1, $2)' LANGUAGE sql;

CREATE OR REPLACE FUNCTION SP_u_Kapps_ProductPriceUSR(sRef text, sLot text, sWarehouse text, sSerial text, dQty numeric,
    sCliente text, sFornecedor text, iTipo int, sTipoDoc text, sStampBo text, sStampBi text)
RETURNS TABLE (Encontrado text, Preco numeric) AS $$
    SELECT 'S', Price FROM Prices WHERE Ref = sRef
    UNION ALL
    SELECT 'N', 0 WHERE NOT EXISTS (SELECT 1 FROM Prices WHERE Ref = sRef)
$$ LANGUAGE sql;
