// Substituto da biblioteca KappsUtils do anfitrião K-Apps (não disponível): só os membros que src/Vendas.cs usa.
using System;
using System.IO;

namespace KappsUtils
{
    public static class cAppUtils
    {
        public static string sTipoDoc = "";
        public static string sDocTipo = "";
        public static string sSeccao = "";
        public static string sInternalStamp = "";
        public static string sUserIntegracao = "";
        public static string sTerminalID = "";

        public static string SERVIDOR = "";
        public static string BD = "";
        public static string UTILIZADOR_ERP = "";
        public static string PASSWORD_ERP = "";
        public static string CODIGO_EMPRESA = "";

        public static string WebRequestVendas = "";
        public static string SoapVendas = "";
        public static string WebRequestCompras = "";
        public static string SoapCompras = "";
        public static string WebRequestInventario = "";
        public static string SoapInventario = "";
        public static string WebRequestEntradaStock = "";
        public static string SoapEntradaStock = "";
        public static string WebRequestTransferenciaStock = "";
        public static string SoapTransferenciaStock = "";
        public static bool SendysIntegraUnidade = false;

        public static void AddLog(string sTipo, string sTexto, int iNivel, out string sMsg, bool bAdiciona)
        {
            sMsg = "";
            try
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "KApps.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + sTipo + "] " + sTexto + Environment.NewLine);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }
    }
}
