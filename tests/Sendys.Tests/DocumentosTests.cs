/*
 * These are end-to-end integration tests. Each one inserts dossier or stock lines, runs an
 * integration of one document type against the substitute service, then checks the Linhas of the
 * request sent, the generated document name and the state left on the lines. They cover merging of
 * equal sales lines with prices, the purchase entity, past validity dates in stock entries, the
 * transfer destination warehouse, inventory sync flags, a rejected document and DCO documents
 * built from several origin stamps.
 */
using KappsUtils;
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Sendys.Tests
{
    public class DocumentosTests : Base
    {
        [Fact]
        public void DocVendas_JuntaLinhasIguaisPrecoENumerador()
        {
            // The first two rows match in reference, lot, validity and warehouse, and are expected
            // as one line of 5. The rows dated 2028 and 2029 differ only in validity and stay
            // apart, so five rows give four Linhas.
            Linha("D1", "BI1", "A1", "L1", "20271231", "A1", "", 2);
            Linha("D1", "BI1", "A1", "L1", "20271231", "A1", "", 3);
            Linha("D1", "BI2", "B2", "", "", "A1", "", 1);
            Linha("D1", "BI1", "A1", "L1", "20281231", "A1", "", 4);
            Linha("D1", "BI1", "A1", "L1", "20291231", "A1", "", 1);
            string sDocGerado, sMsg;

            Assert.True(Integra("FA", "D1", out sDocGerado, out sMsg), sMsg);

            XmlElement[] linhas = LinhasEnviadas();
            Assert.Equal(4, linhas.Length);
            // A1 is expected with the 2.5 from Prices, and validity 20271231 is expected as
            // 2027-12-31T00:00:00.
            Assert.Equal(new[] { "A1", "5", "2.5", "2027-12-31T00:00:00" }, new[] { linhas[0]["CodProd"].InnerText, linhas[0]["Quantidade"].InnerText, linhas[0]["Preco"].InnerText, linhas[0]["DataValidade"].InnerText });
            Assert.Equal(new[] { "4 2028-12-31T00:00:00", "1 2029-12-31T00:00:00" }, linhas.Skip(1).Take(2).Select(l => l["Quantidade"].InnerText + " " + l["DataValidade"].InnerText));
            // B2 has no price row and no validity, so Preco 0 and an empty DataValidade are
            // expected.
            Assert.Equal(new[] { "B2", "1", "0", "" }, new[] { linhas[3]["CodProd"].InnerText, linhas[3]["Quantidade"].InnerText, linhas[3]["Preco"].InnerText, linhas[3]["DataValidade"].InnerText });
            // Only the number part is matched, because the service's FA counter also advances in
            // the DCO test and is not reset between tests.
            Assert.Matches(@"^FA 1/\d+$", sDocGerado);
            Assert.Equal(string.Join(";", Enumerable.Repeat("FS " + sDocGerado, 5)), Estado("D1"));
            Assert.Equal("1", Consulta("SELECT TU1F01 FROM u_KApps_TU1 WHERE TU1KU1 = 'FA' AND TU1KU2 = '1'").Rows[0][0]);
        }

        [Fact]
        public void DocCompras_IntegraDoFornecedor()
        {
            // Three rows that differ only in validity are expected unmerged and in insert order.
            // CodEntidade comes from the E001 that Linha writes to every row.
            Linha("D2", "BI1", "A1", "L1", "20271231", "A1", "", 4);
            Linha("D2", "BI1", "A1", "L1", "20281231", "A1", "", 1);
            Linha("D2", "BI1", "A1", "L1", "20291231", "A1", "", 2);
            string sDocGerado, sMsg;

            Assert.True(Integra("VFA", "D2", out sDocGerado, out sMsg), sMsg);

            XmlElement[] linhas = LinhasEnviadas();
            Assert.Equal("E001", linhas[0].OwnerDocument.GetElementsByTagName("CodEntidade")[0].InnerText);
            Assert.Equal(new[] { "4", "1", "2" }, linhas.Select(l => l["Quantidade"].InnerText));
            // No other test integrates VFA, so the service counter for it starts at 1.
            Assert.Equal("FS VFA 1/1;FS VFA 1/1;FS VFA 1/1", Estado("D2"));
        }

        [Fact]
        public void EntradaStock_ValidadePassadaVaiComoHoje()
        {
            // A validity of 20200101 lies in the past, and the line is expected to carry today's
            // date at midnight instead.
            Linha("D3", "", "A1", "L1", "20200101", "A1", "", 4);
            string sDocGerado, sMsg;

            Assert.True(Integra("ES", "D3", out sDocGerado, out sMsg), sMsg);

            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00", LinhasEnviadas()[0]["DataValidade"].InnerText);
            Assert.Equal("FS ES 1/1", Estado("D3"));
        }

        [Fact]
        public void Transferencia_DestinoEOArmazemDeSaida()
        {
            // D4 has output warehouse A2, which must become CodArmDestino. D5 has none and must
            // fail with the warehouse message, leaving its line as AN with no generated document.
            Linha("D4", "", "A1", "L1", "", "A1", "A2", 4);
            Linha("D5", "", "A1", "L1", "", "A1", "", 4);
            string sDocGerado, sMsg;

            Assert.True(Integra("TR", "D4", out sDocGerado, out sMsg), sMsg);
            Assert.Equal("A2", LinhasEnviadas()[0].OwnerDocument.GetElementsByTagName("CodArmDestino")[0].InnerText);
            Assert.Equal("TR 1/1", sDocGerado);

            Assert.False(Integra("TR", "D5", out sDocGerado, out sMsg));
            Assert.Equal("O armazém de saída não está definido!", sMsg);
            Assert.Equal("AN ", Estado("D5"));
        }

        [Fact]
        public void Inventario_SincronizaDocumentoELinhas()
        {
            // Inventory data sits in StockDocs and StockLines rather than in dossier lines, so the
            // type and stamp are set directly and pIntegraInventario is called instead of Integra.
            Executa("INSERT INTO u_Kapps_StockDocs (Stamp, DocumentName) VALUES ('INV1', 'Contagem')");
            Executa("INSERT INTO u_Kapps_StockLines (OrigStampHeader, InternalStampDoc, Ref, Warehouse, Lot, Qty) VALUES ('X', 'INV1', 'A1', 'A1', 'L1', 7)");
            cAppUtils.sTipoDoc = "INV";
            cAppUtils.sInternalStamp = "INV1";
            string sMsg;

            Assert.True(Exemplo.Program.pIntegraInventario(2, out sMsg), sMsg);

            Assert.Equal("7", LinhasEnviadas()[0]["Quantidade"].InnerText);
            // Syncr and Status together are expected to read SC on both header and line, and the
            // line also takes the testes user set by Base.
            Assert.Equal("SC", Consulta("SELECT Syncr || Status FROM u_Kapps_StockDocs").Rows[0][0]);
            Assert.Equal("SCtestes", Consulta("SELECT Syncr || Status || SyncrUser FROM u_Kapps_StockLines").Rows[0][0]);
        }

        [Fact]
        public void DocumentoRecusado_DevolveOTextoEReabreAsLinhas()
        {
            // The second row has no reference and quantity 0, which the service reports as two
            // problems for Linha 2. The expected message joins them with Environment.NewLine, both
            // rows return to AN, and no TU1 row is written.
            Linha("D6", "BI1", "A1", "L1", "", "A1", "", 2);
            Linha("D6", "BI2", "", "", "", "A1", "", 0);
            string sDocGerado, sMsg;

            Assert.False(Integra("FA", "D6", out sDocGerado, out sMsg));

            Assert.Equal("Linha 2: sem CodProd." + Environment.NewLine + "Linha 2: a Quantidade tem de ser superior a 0.", sMsg);
            Assert.Equal("AN ;AN ", Estado("D6"));
            Assert.Empty(Consulta("SELECT * FROM u_KApps_TU1").Rows);
        }

        [Fact]
        public void DocVendasDCO_JuntaOsDocumentosDeOrigemPorStampBo()
        {
            // Linha gives G1, G2 and G3 the StampBo values BOG1, BOG2 and BOG3, so the quoted
            // lists passed as the stamp select those documents under the DCO type.
            Linha("G1", "BI1", "A1", "L1", "", "A1", "", 2);
            Linha("G2", "BI2", "B2", "L1", "", "A1", "", 1);
            cAppUtils.sDocTipo = "DCO";
            string sDocGerado, sMsg;

            Assert.True(Integra("FA", "'BOG1','BOG2'", out sDocGerado, out sMsg), sMsg);

            // Every sent line must carry DocOrigem. The DISTINCT state query must return one
            // value, so the rows of both origins share one generated document.
            Assert.All(LinhasEnviadas(), l => Assert.NotNull(l["DocOrigem"]));
            Assert.Equal("FS " + sDocGerado, Assert.Single(Consulta("SELECT DISTINCT Status || Integrada || ' ' || StampDocGer FROM u_KApps_DossierLin").Select())[0]);

            string sPrimeiro = sDocGerado;
            Linha("G3", "BI3", "C3", "L1", "", "A1", "", 1);
            Assert.True(Integra("FA", "'BOG1','BOG3'", out sDocGerado, out sMsg), sMsg);
            // Substring(5) drops the FA 1/ prefix, so after FA 1/7 the second call must return FA
            // 1/8.
            Assert.Equal("FA 1/" + (int.Parse(sPrimeiro.Substring(5)) + 1), sDocGerado);
        }
    }
}
