using KappsUtils;
using System.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sendys.Tests
{
    public abstract class Base
    {
        protected Base()
        {
            cAppUtils.SERVIDOR = "localhost";
            cAppUtils.BD = "kapps_testes";
            cAppUtils.sDocTipo = "";
            Executa("TRUNCATE u_Kapps_Documents, u_KApps_DossierLin, u_Kapps_StockDocs, u_Kapps_StockLines, u_KApps_TU1, Prices");
        }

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
    }
}
