/*
 * Shared fixture for the integration tests. The static constructor starts the substitute SOAP
 * service once for the run. Each test instance then points all five web request addresses at that
 * service, resets the integration settings in cAppUtils and rebuilds the PostgreSQL tables with
 * four document types and one price. The helpers insert dossier lines, run an integration for a
 * type and stamp, read the Linhas of a request file and summarise line states. The settings,
 * database and service are all shared, so the assembly attribute turns off parallel test runs.
 */
using KappsUtils;
using SendysGC;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sendys.Tests
{
    public abstract class Base
    {
        private const string Endereco = "http://localhost:18099/";

        static Base()
        {
            cServico.Iniciar(Endereco);
        }

        protected Base()
        {
            cAppUtils.SERVIDOR = "localhost";
            cAppUtils.BD = "kapps_testes";
            // Cleared because the DCO test sets it, and the value would otherwise carry over into
            // later tests.
            cAppUtils.sDocTipo = "";
            cAppUtils.sSeccao = "1";
            cAppUtils.sTerminalID = "1";
            cAppUtils.sUserIntegracao = "testes";
            cAppUtils.WebRequestVendas = cAppUtils.WebRequestCompras = cAppUtils.WebRequestInventario = Endereco;
            cAppUtils.WebRequestEntradaStock = cAppUtils.WebRequestTransferenciaStock = Endereco;
            // The tables are emptied for each test, but the counters held by the running service
            // are not, so a test cannot assume that FA numbering starts at 1.
            Executa("TRUNCATE u_Kapps_Documents, u_KApps_DossierLin, u_Kapps_StockDocs, u_Kapps_StockLines, u_KApps_TU1, Prices");
            Executa("INSERT INTO u_Kapps_Documents (Code, Sales, Purchase, Stock, Transfer, Entity) VALUES ('FA', 1, 0, 0, 0, 'CL'), ('VFA', 0, 1, 0, 0, 'FL'), ('ES', 0, 0, 1, 0, ''), ('TR', 0, 0, 0, 1, '')");
            Executa("INSERT INTO Prices VALUES ('A1', 2.5)");
        }

        /// <summary>
        /// cDatabase catches exceptions and returns their text in sMsg, so this assert is what
        /// makes a failed statement fail the test.
        /// </summary>
        protected static void Executa(string sQuery)
        {
            string sMsg;
            cDatabase.ERP_RunQryNoResult(sQuery, out sMsg);
            Assert.Equal("", sMsg);
        }

        protected static DataTable Consulta(string sQuery)
        {
            string sMsg;
            DataTable dttable = cDatabase.ERP_RunQryWithResult(sQuery, out sMsg);
            Assert.Equal("", sMsg);
            return dttable;
        }

        /// <summary>
        /// StampBo is BO plus the document stamp, so D1 belongs to BOD1. StampLin is L plus the
        /// number of rows already in the table. Qty and Qty2 both take iQty.
        /// </summary>
        protected static void Linha(string sStamp, string sStampBi, string sRef, string sLot, string sValidade, string sWarehouse, string sWarehouseOut, int iQty)
        {
            Executa("INSERT INTO u_KApps_DossierLin (InternalStampDoc, StampBo, StampBi, StampLin, EntityNumber, Ref, Lot, Validade, Warehouse, WarehouseOut, Qty, Qty2) VALUES ('"
                + sStamp + "', 'BO" + sStamp + "', '" + sStampBi + "', 'L' || (SELECT count(*) FROM u_KApps_DossierLin), 'E001', '" + sRef + "', '" + sLot + "', '" + sValidade + "', '" + sWarehouse + "', '" + sWarehouseOut + "', " + iQty + ", " + iQty + ")");
        }

        /// <summary>
        /// Only the type and stamp are stored in cAppUtils before the call, so the stamp may also
        /// be a quoted list such as 'BOG1','BOG2'.
        /// </summary>
        protected static bool Integra(string sTipoDoc, string sStamp, out string sDocGerado, out string sMsg)
        {
            cAppUtils.sTipoDoc = sTipoDoc;
            cAppUtils.sInternalStamp = sStamp;
            return Exemplo.Program.pIntegraDocumento(out sDocGerado, out sMsg);
        }

        protected static XmlElement[] LinhasEnviadas()
        {
            // Reads the request file whose path sorts last among those named Request_ in TR1\ToPC,
            // beside the assembly that holds Sendys.
            string sPrefixo = Path.GetDirectoryName(typeof(Sendys).Assembly.Location) + "\\TR1\\ToPC\\Request_";
            XmlDocument xml = new XmlDocument();
            xml.Load(Directory.GetFiles(Path.GetDirectoryName(sPrefixo)).Where(f => f.StartsWith(sPrefixo)).Max());
            return xml.GetElementsByTagName("Linhas").Cast<XmlElement>().ToArray();
        }

        /// <summary>
        /// Gives one entry per line, ordered by StampLin and joined by semicolons. Each entry is
        /// Status and Integrada run together, then a space, then StampDocGer. Examples are FS FA
        /// 1/1, or AN followed by a space when no document was generated.
        /// </summary>
        protected static string Estado(string sStamp)
        {
            return string.Join(";", Consulta("SELECT Status || Integrada || ' ' || StampDocGer FROM u_KApps_DossierLin WHERE InternalStampDoc = '" + sStamp + "' ORDER BY StampLin").Rows.Cast<DataRow>().Select(dr => dr[0]));
        }
    }
}
