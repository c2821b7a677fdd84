/*
 * Checks the type lookup on its own. Tipo sets cAppUtils.sTipoDoc, calls Sendys.pTipoDocIntegrar
 * and passes back only the type code, two of its flags and the message. Base has seeded FA as
 * sales and TR as transfer. XX is added with only a code and is expected to be rejected as
 * invalid.
 */
using KappsUtils;
using Xunit;

namespace Sendys.Tests
{
    public class TipoDocTests : Base
    {
        private static string Tipo(string sTipoDoc, out bool bVendas, out bool bTransf, out string sMsg)
        {
            string sCFType;
            bool bEncomendas, bCompras, bInternos, bStock;
            cAppUtils.sTipoDoc = sTipoDoc;
            Sendys.pTipoDocIntegrar(out sCFType, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out bTransf, out sMsg);
            return sCFType;
        }

        [Fact]
        public void TipoDocIntegrar_DizOTipoDeCadaDocumento()
        {
            Executa("INSERT INTO u_Kapps_Documents (Code) VALUES ('XX')");
            bool bVendas, bTransf;
            string sMsg;

            Assert.Equal("C", Tipo("FA", out bVendas, out bTransf, out sMsg));
            Assert.True(bVendas);
            Assert.Equal("", sMsg);

            Assert.Equal("TA", Tipo("TR", out bVendas, out bTransf, out sMsg));
            Assert.True(bTransf);

            Tipo("XX", out bVendas, out bTransf, out sMsg);
            Assert.Equal("Tipo de documento Inválido!", sMsg);
        }
    }
}
