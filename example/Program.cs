// O anfitrião K-Apps não está disponível: este programa faz só a parte dele. Carrega as definições para cAppUtils,
// lê as linhas do documento e chama o módulo.
// Uso: dotnet run --project example -- <definições> <tipo de documento> <secção> <stamp> [<tipo de contagem 1|2>]
using KappsUtils;
using System;
using System.Data;
using System.IO;
using System.Reflection;

namespace Exemplo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Uso: example <definições> <tipo de documento> <secção> <stamp> [<tipo de contagem 1|2>]");
                return 2;
            }
            pCarregaDefinicoes(args[0]);
            cAppUtils.sTipoDoc = args[1];
            cAppUtils.sSeccao = args[2];
            cAppUtils.sInternalStamp = args[3];

            string sMsg, sDocGerado = "";
            // A fifth argument selects inventory integration and is parsed as the count type,
            // where int.Parse throws on non-numeric text; without it the dossier path runs and
            // sets sDocGerado, which is printed on success and gives exit code 0, while failure
            // gives 1.
            bool bOk = args.Length > 4 ? pIntegraInventario(int.Parse(args[4]), out sMsg) : pIntegraDocumento(out sDocGerado, out sMsg);
            Console.WriteLine(bOk ? "Integrado " + sDocGerado : "Erro: " + sMsg);
            return bOk ? 0 : 1;
        }

        /// <summary>
        /// Reads key=value lines and assigns each value to the public static field of cAppUtils
        /// with the same name, converted to that field's type; for example "sSeccao = A1" sets
        /// sSeccao to "A1". Lines with no '=' or starting with '=' are skipped, unknown names are
        /// ignored, and a value that cannot convert makes Convert.ChangeType throw.
        /// </summary>
        public static void pCarregaDefinicoes(string sFicheiro)
        {
            foreach (string sLinha in File.ReadAllLines(sFicheiro))
            {
                int i = sLinha.IndexOf('=');
                if (i <= 0)
                    continue;
                FieldInfo campo = typeof(cAppUtils).GetField(sLinha.Substring(0, i).Trim());
                if (campo != null)
                    campo.SetValue(null, Convert.ChangeType(sLinha.Substring(i + 1).Trim(), campo.FieldType));
            }
        }

        public static bool pIntegraDocumento(out string sDocGerado, out string sMsg)
        {
            // For "DCO" the stamp text is inserted unquoted into an IN list, so it can carry
            // several quoted stamps; otherwise it is wrapped in quotes, with inner quotes doubled,
            // and matched against InternalStampDoc.
            string sCFType, sFiltro = cAppUtils.sDocTipo.ToUpper() == "DCO" ? "StampBo IN (" + cAppUtils.sInternalStamp + ")" : "InternalStampDoc = '" + cAppUtils.sInternalStamp.Replace("'", "''") + "'";
            bool bVendas, bEncomendas, bCompras, bInternos, bStock, bTransf, bOk;
            sDocGerado = "";

            // The integration routine's type comes from sCFType; any non-empty sMsg from this call
            // or the query below ends the method with false.
            Sendys.Sendys.pTipoDocIntegrar(out sCFType, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out bTransf, out sMsg);
            if (sMsg != "")
                return false;

            // Only lines with Status 'A' are read, sorted so that the last row holds the final
            // StampLin used after integration.
            DataTable dttable = cDatabase.ERP_RunQryWithResult("SELECT * FROM u_KApps_DossierLin WHERE " + sFiltro + " AND Status = 'A' ORDER BY StampBo, StampBi, Ref, Lot, Warehouse, StampLin", out sMsg);
            if (sMsg != "")
                return false;

            // "C" goes to sales, "F" to purchases, "S" to stock entry and "TA" to transfer; any
            // other value fails with a message naming sTipoDoc.
            switch (sCFType)
            {
                case "C":
                    bOk = Sendys.Sendys.pDocVendas(dttable, "", "", out sMsg);
                    break;
                case "F":
                    bOk = Sendys.Sendys.pDocCompras(dttable, "", "", out sMsg);
                    break;
                case "S":
                    bOk = Sendys.Sendys.pEntradaStock(dttable, "", out sMsg);
                    break;
                case "TA":
                    bOk = Sendys.Sendys.pTransferencia(dttable, "", out sMsg);
                    break;
                default:
                    sMsg = "Tipo de documento desconhecido: " + cAppUtils.sTipoDoc;
                    return false;
            }
            if (bOk)
            {
                // After success, reads StampDocGer from the last line in the sort order under the
                // same filter; if no row comes back, sDocGerado stays empty.
                DataTable dtDoc = cDatabase.ERP_RunQryWithResult("SELECT StampDocGer FROM u_KApps_DossierLin WHERE " + sFiltro + " AND StampLin = '" + dttable.Rows[dttable.Rows.Count - 1]["StampLin"].ToString().Replace("'", "''") + "'", out sMsg);
                if (dtDoc.Rows.Count > 0)
                    sDocGerado = dtDoc.Rows[0][0].ToString();
            }
            return bOk;
        }

        /// <summary>
        /// Count type 2 selects lines by InternalStampDoc and any other value by OrigStampHeader,
        /// skipping lines whose Syncr is 'S'; the header and lines both go to pInventario.
        /// </summary>
        public static bool pIntegraInventario(int iTipoContagem, out string sMsg)
        {
            string sStamp = cAppUtils.sInternalStamp.Replace("'", "''");
            DataTable dtCab = cDatabase.ERP_RunQryWithResult("SELECT DocumentName, DocDate FROM u_Kapps_StockDocs WHERE Stamp = '" + sStamp + "'", out sMsg);
            if (sMsg != "")
                return false;
            DataTable dtLin = cDatabase.ERP_RunQryWithResult("SELECT Ref, Warehouse, Lot, Qty FROM u_Kapps_StockLines WHERE " + (iTipoContagem == 2 ? "InternalStampDoc" : "OrigStampHeader") + " = '" + sStamp + "' AND Syncr <> 'S'", out sMsg);
            if (sMsg != "")
                return false;
            return Sendys.Sendys.pInventario(dtCab, dtLin, "", cAppUtils.sTipoDoc, iTipoContagem, out sMsg);
        }
    }
}
