/*
 * Sends captured documents to a remote SOAP document service and writes the result back to the
 * local line tables. pTipoDocIntegrar picks the path for the current document type. Each document
 * method builds an XML body from a DataTable, reserves a number with pNumeradores and passes the
 * body to InvokeService, which adds the headers loaded by GetParameters and posts it. Except for
 * inventories, rows are marked integrated while the body is built; success stores the counter and
 * the generated reference, and failure resets the lines. Document context comes from static
 * cAppUtils properties, and endpoint data sits in static fields that GetParameters must refresh
 * first.
 */
using KappsUtils;
using MSSDUtils;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Sendys
{
    /// <summary>
    /// Holds only static members. Every method reads the current document context from cAppUtils
    /// (sTipoDoc, sSeccao, sDocTipo, sInternalStamp) instead of from parameters, so that context
    /// must be set before any public method is called, and it stays the same for the whole call.
    /// </summary>
    public class Sendys
    {
        #region Requests
        /// <summary>
        /// Request kinds shared by GetParameters, CreateSOAPWebRequest and InvokeService. Each
        /// switch there maps the same integer to its endpoint, its SOAP action and its header
        /// namespace, and a value outside 1 to 5 matches no case.
        /// </summary>
        private const int RequestVendas = 1;
        private const int RequestCompras = 2;
        private const int RequestInv = 3;
        private const int RequestEntStock = 4;
        private const int RequestTransf = 5;

        /// <summary>
        /// Endpoint URL and SOAPAction value for each request kind. GetParameters fills them from
        /// cAppUtils and CreateSOAPWebRequest reads them. They keep the last loaded values between
        /// calls, so a kind that was never loaded still holds an empty string.
        /// </summary>
        private static string VenWebRequest = "";
        private static string VenSoap = "";

        private static string CompWebRequest = "";
        private static string CompSoap = "";

        private static string InvWebRequest = "";
        private static string InvSoap = "";

        private static string EntStockWebRequest = "";
        private static string EntStockSoap = "";

        private static string TransfWebRequest = "";
        private static string TransfSoap = "";

        /// <summary>
        /// Connection and login data, copied from cAppUtils on every GetParameters call and written
        /// into the SOAP header by InvokeService.
        /// </summary>
        private static string gerServer = "";
        private static string gerDatabase = "";
        private static string gerUsername = "";
        private static string gerPassword = "";
        private static string gerCodFirma = "";
        private static string gerPasswordFirma = "";
        /// <summary>
        /// Receives the error text of the rollback calls made in the catch blocks. The public
        /// methods report the original exception in sMsg, so a failed rollback does not replace it.
        /// </summary>
        private static string strerro = "";
        #endregion
        #region "Retorna os tipos de documentos"
        /// <summary>
        /// Reads the flags of the current document type (cAppUtils.sTipoDoc) from v_Kapps_Documents
        /// and reports which integration path applies. The checks run in a fixed priority: Orders,
        /// Sales, Purchase, Internal, Stock, Transfer. A row with both Orders and Sales set to "1"
        /// therefore counts only as an order. sCFType gives the entity kind: C for client, F for
        /// supplier, S for stock entry, TA for transfer. When the query returns no row, every flag
        /// stays false, sCFType stays empty and sMsg holds only what the query reported.
        /// </summary>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bInternos, out bool bStock, out bool bTransf, out string sMsg)
        {
            sMsg = "";
            sCFType = "";
            bVendas = false;
            bEncomendas = false;
            bCompras = false;
            bInternos = false;
            bStock = false;
            bTransf = false;

            try
            {
                // SqlText doubles any quote in the type code so it fits inside the literal. Only
                // the first returned row is read.
                DataTable dttable = KappsUtils.cDatabase.ERP_RunQryWithResult("select Orders, Sales, Purchase, Internal, Stock, Transfer, Entity from v_Kapps_Documents d (NOLOCK)  where d.Code =  '" + SqlText(KappsUtils.cAppUtils.sTipoDoc) + "'", out sMsg);
                if (dttable != null && dttable.Rows.Count > 0)
                {
                    DataRow ldrow = dttable.Rows[0];
                    if (ldrow != null)
                    {
                        // Orders and Internal take the entity kind from the Entity column. "CL"
                        // gives C, and any other value, empty included, gives F. Sales always use
                        // C and purchases always use F, whatever Entity holds.
                        if (ldrow["Orders"].ToString() == "1") //ENCOMENDAS 
                        {
                            bEncomendas = true;

                            if (ldrow["Entity"].ToString() == "CL")
                                sCFType = "C";
                            else
                                sCFType = "F";
                        }
                        else if (ldrow["Sales"].ToString() == "1") //VENDAS 
                        {
                            bVendas = true;
                            sCFType = "C";
                        }
                        else if (ldrow["Purchase"].ToString() == "1") //COMPRAS
                        {
                            bCompras = true;
                            sCFType = "F";
                        }
                        else if (ldrow["Internal"].ToString() == "1") //INTERNOS
                        {
                            bInternos = true;
                            if (ldrow["Entity"].ToString() == "CL")
                                sCFType = "C";
                            else
                                sCFType = "F";
                        }
                        else if (ldrow["Stock"].ToString() == "1") //ENTRADA DE STOCKS
                        {
                            bStock = true;
                            sCFType = "S";
                        }
                        else if (ldrow["Transfer"].ToString() == "1") // TRANSFERENCIA DE STOCKS
                        {
                            bTransf = true;
                            sCFType = "TA";
                        }
                        else
                            throw new Exception("Tipo de documento Inválido!");
                    }
                }
            }
            catch (Exception ex)
            {
                // A row with none of the six flags equal to "1" reaches this point through the
                // thrown exception, so sMsg reads "Tipo de documento Inválido!" and every flag
                // stays false. An exception with an empty message gets the fixed fallback text
                // below.
                sMsg = ex.Message;
                if (sMsg == "")
                    sMsg = "Erro a lista o tipo de documento";
            }
        }
        #endregion
        #region "VENDAS"
        /// <summary>
        /// Builds an AddDocVenda request for the client in the first row, sends it and records the
        /// outcome in u_KApps_DossierLin. Rows must be sorted so that identical lines are adjacent:
        /// consecutive rows with the same ten-field key merge into one document line whose quantity
        /// is their sum. Each input row is marked integrated while the XML is built. On success,
        /// the counter advances and all lines get the generated reference. On any failure, the
        /// rollback in the catch block resets the document's lines. Returns true when sMsg ends
        /// empty.
        /// </summary>
        public static bool pDocVendas(DataTable dttable, string sMoeda, string sRegimeIva, out string sMsg)
        {
            sMsg = "";
            // sEntity stays empty. It is passed as the StampDocGer argument of the per-line
            // updates, whose branch does not use that argument.
            string sNumDoc = "", sCodTipoDoc = "", strval = "", sEntity = "";
            // LinhasDel numbers the emitted document lines. It rises for every row and drops back
            // for each row merged into the next one, so the emitted CodLin values run 1, 2, 3
            // without gaps. Linha is the 1-based position of the current row, so Rows[Linha] is
            // the next row, Rows[Linha - 1] the current row and Rows[Linha - 2] the previous row.
            int LinhasDel = 0, Linha = 0;
            // Key fields of the previous row. Compared with the current row, they decide whether
            // this row continues a run of identical lines.
            string PrevBiStamp = "", PrevBoStamp = "", PrevRef = "", PrevLote = "", PrevValidade = "", PrevWarehouse = "", PrevArmOut = "", PrevSerial = "", PrevQtyUM = "", PrevQty2UM = "";
            // The sMigracaoStamp values keep the stamps of the last row processed. The final
            // commit and the rollback in the catch block use them as their key, so a failure
            // before the first row leaves them empty.
            string sCliente = "", sHeader, sSeccao, sMigracaoStampBi = "", sMigracaoStampBo = "", sMigracaoStampLin = "";
            // dblAcumulado sums Qty and dblAcumulado2 sums Qty2 over a run of merged rows. Which
            // one is sent depends on whether the row's two units are equal.
            double dblAcumulado = 0.00, dblAcumulado2 = 0.00, dblQty = 0.00, dblQty2 = 0.00;
            // True in DCO mode. It is forwarded to pAtualizaLinha as its bnew argument.
            bool bDoDocumento = false;
            int iNumDoc = 0;

            try
            {
                // A null or empty table is rejected before any number is reserved or any line is
                // marked. The catch block still calls the rollback, with empty stamps.
                if (dttable == null || dttable.Rows.Count <= 0)
                    throw new Exception("Documento sem linhas");

                bDoDocumento = cAppUtils.sDocTipo.ToUpper() == "DCO";

                // The client, DocNumber and ExternalDocNum are taken from the first row only.
                // sNumDoc is later replaced by the number returned by the service. ExternalDocNum
                // lands in sMigracaoStampBi so it can be sent as DocRef before the loop reuses
                // that variable for row stamps.
                sCliente = dttable.Rows[0]["EntityNumber"].ToString();
                if (dttable.Rows[0]["DocNumber"].ToString() != "")
                    sNumDoc = dttable.Rows[0]["DocNumber"].ToString();
                if (dttable.Rows[0]["ExternalDocNum"].ToString() != "")
                    sMigracaoStampBi = dttable.Rows[0]["ExternalDocNum"].ToString();

                // Loads the sales URL, SOAP action and credentials into the static fields.
                // InvokeService reads them, so this call must come before it.
                GetParameters(RequestVendas);

                //header
                string sXML = "<AddDocVenda xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                sXML += "<doc>";
                sXML += "<CodDocTipo>" + cAppUtils.sTipoDoc + "</CodDocTipo>";
                sXML += "<CodSeccao>" + cAppUtils.sSeccao + "</CodSeccao>";
                // An empty currency code defaults to EUR. Any other value is sent unchanged.
                if (sMoeda == "")
                {
                    sXML += "<CodMoeda>EUR</CodMoeda>";
                }
                else
                {
                    sXML += "<CodMoeda>" + sMoeda + "</CodMoeda>";
                }
                // The document date is today at midnight. The same value fills DataDoc, the
                // next-visit, auxiliary and due dates, and the processing date in the SOAP header.
                // Each one is first written as yyyyMMddHHmmss and then reformatted by
                // sysMSSDateTimeFormated with the format argument used throughout this class.
                DateTime dtDateTime = DateTime.Now.Date;
                sXML += "<DataDoc>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataDoc>";
                sXML += "<IVARegime>" + sRegimeIva + "</IVARegime>";
                sXML += "<SujeitoIVA>1</SujeitoIVA>";
                sXML += "<CodVendedor></CodVendedor>";
                sXML += "<CodActividade></CodActividade>";
                sXML += "<CodCobrador></CodCobrador>";
                sXML += "<CodZona></CodZona>";
                sXML += "<CodEstado></CodEstado>";
                sXML += "<PercDescFinanceiro>0</PercDescFinanceiro>";
                sXML += "<PercDescGlobal>0</PercDescGlobal>";
                sXML += "<CodObraProj></CodObraProj>";
                // Reads the next number for this type and section without storing it.
                // NumDocAuxiliar carries it, and the counter is only written back after the
                // service accepts the document. For example, a stored 41 gives 42 here, and a
                // failed send leaves 41, so 42 is offered again next time.
                pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, false, 0, out iNumDoc, out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
                sXML += "<NumDocAuxiliar>" + iNumDoc.ToString() + "</NumDocAuxiliar>";
                // DocRef is the first row's ExternalDocNum, or empty when that column is empty.
                sXML += "<DocRef>" + sMigracaoStampBi + "</DocRef>";
                sXML += "<DataProximaVisita>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataProximaVisita>";
                sXML += "<DataAux>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataAux>";
                sXML += "<DataVencimento>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataVencimento>";
                sXML += "<Obs></Obs>";
                sXML += "<Obs1></Obs1>";
                sXML += "<Obs2></Obs2>";
                sXML += "<Obs3></Obs3>";
                sXML += "<Viatura></Viatura>";
                // Fixed header values: subject to VAT, no seller, zone, state or project, zero
                // discounts and an unlocked entity.
                sXML += "<DesbloqueiaEntidade>1</DesbloqueiaEntidade>";
                //Entidade
                sXML += "<Entidade>";
                sXML += "<CodEntidade>" + sCliente + "</CodEntidade>";
                sXML += "<DadosEntidade>";
                sXML += "<Nome></Nome>";
                sXML += "<Contacto></Contacto>";
                sXML += "<Morada></Morada>";
                sXML += "<Localidade></Localidade>";
                sXML += "<CodPostal></CodPostal>";
                sXML += "<CodPostal2>0</CodPostal2>";
                sXML += "<CodPostalLocal></CodPostalLocal>";
                sXML += "<Telefone></Telefone>";
                sXML += "<Email></Email>";
                sXML += "<Fax></Fax>";
                sXML += "<Pais></Pais>";
                sXML += "<NIF></NIF>";
                sXML += "</DadosEntidade>";
                sXML += "<TipoEntidade>C</TipoEntidade>";
                sXML += "</Entidade>";
                //Entidade
                sXML += "<DadosEntrega>";
                sXML += "<Nome></Nome>";
                sXML += "<Contacto></Contacto>";
                sXML += "<Morada></Morada>";
                sXML += "<Localidade></Localidade>";
                sXML += "<CodPostal></CodPostal>";
                sXML += "<CodPostal2>0</CodPostal2>";
                sXML += "<CodPostalLocal></CodPostalLocal>";
                sXML += "<Telefone></Telefone>";
                sXML += "<Email></Email>";
                sXML += "<Fax></Fax>";
                sXML += "<Pais></Pais>";
                sXML += "<NIF></NIF>";
                sXML += "</DadosEntrega>";

                // Worked example with keys A, A, B and quantities 2, 3, 5. Row 1 matches itself
                // and sees row 2 equal, so LinhasDel drops back to 0 and the row is only marked.
                // Row 2 matches row 1 and the next row differs, so CodLin 1 is emitted with 2 + 3
                // = 5. Row 3 differs from row 2 and has no next row, so it is emitted as CodLin 2
                // with 5.
                foreach (DataRow dr in dttable.Rows)
                {
                    LinhasDel++;
                    Linha++;
                    // The first row is compared with itself, so it always enters the matching
                    // branch below.
                    if (Linha == 1)
                    {
                        PrevBoStamp = dr["StampBo"].ToString();
                        PrevBiStamp = dr["StampBi"].ToString();
                        PrevRef = dr["Ref"].ToString();
                        PrevLote = dr["Lot"].ToString();
                        PrevValidade = dr["Validade"].ToString();
                        PrevWarehouse = dr["Warehouse"].ToString();
                        PrevArmOut = dr["WarehouseOut"].ToString();
                        PrevSerial = dr["Serial"].ToString();
                        PrevQtyUM = dr["QtyUM"].ToString();
                        PrevQty2UM = dr["Qty2UM"].ToString();
                    }
                    else
                    {
                        // The previous row's values. The comparison below uses them to tell
                        // whether this row continues the previous run.
                        PrevBoStamp = dttable.Rows[Linha - 2]["StampBo"].ToString();
                        PrevBiStamp = dttable.Rows[Linha - 2]["StampBi"].ToString();
                        PrevRef = dttable.Rows[Linha - 2]["Ref"].ToString();
                        PrevLote = dttable.Rows[Linha - 2]["Lot"].ToString();
                        PrevValidade = dttable.Rows[Linha - 2]["Validade"].ToString();
                        PrevWarehouse = dttable.Rows[Linha - 2]["Warehouse"].ToString();
                        PrevArmOut = dttable.Rows[Linha - 2]["WarehouseOut"].ToString();
                        PrevSerial = dttable.Rows[Linha - 2]["Serial"].ToString();
                        PrevQtyUM = dttable.Rows[Linha - 2]["QtyUM"].ToString();
                        PrevQty2UM = dttable.Rows[Linha - 2]["Qty2UM"].ToString();
                    }

                    // Both quantities are parsed with sysStringToDouble and both sums are kept, so
                    // either unit can be sent when the run closes.
                    dblQty = cConversions.sysStringToDouble(dr["Qty"].ToString());
                    dblQty2 = cConversions.sysStringToDouble(dr["Qty2"].ToString());

                    // The ten-field key: both stamps, reference, lot, both warehouses, serial,
                    // both units and expiry. DataTable resolves column names without regard to
                    // case, so StampBo and StampBO reach the same column.
                    if (PrevBoStamp == dr["StampBO"].ToString() && PrevBiStamp == dr["StampBi"].ToString() &&
                        PrevRef == dr["Ref"].ToString() && PrevLote == dr["Lot"].ToString() && PrevWarehouse == dr["Warehouse"].ToString() &&
                        PrevArmOut == dr["WarehouseOut"].ToString() && PrevSerial == dr["Serial"].ToString() && PrevQtyUM == dr["QtyUM"].ToString() && PrevQty2UM == dr["Qty2UM"].ToString() &&
                        PrevValidade == dr["Validade"].ToString())
                    {
                        // This row continues the previous row's run, so its quantities join the
                        // running sums before the code decides whether the run ends here.
                        dblAcumulado += dblQty;
                        dblAcumulado2 += dblQty2;

                        // There is a next row. If it has the same key the run goes on, so this row
                        // is only marked and no document line is written yet.
                        if (dttable.Rows.Count > Linha)
                        {
                            if (dttable.Rows[Linha]["StampBO"].ToString() == dr["StampBO"].ToString() && dttable.Rows[Linha]["StampBi"].ToString() == dr["StampBi"].ToString() &&
                                dttable.Rows[Linha]["Ref"].ToString() == dr["Ref"].ToString() && dttable.Rows[Linha]["Lot"].ToString() == dr["Lot"].ToString() && dttable.Rows[Linha]["Warehouse"].ToString() == dr["Warehouse"].ToString() &&
                                dttable.Rows[Linha]["WarehouseOut"].ToString() == dr["WarehouseOut"].ToString() && dttable.Rows[Linha]["Serial"].ToString() == dr["Serial"].ToString() &&
                                dttable.Rows[Linha]["QtyUM"].ToString() == dr["QtyUM"].ToString() && dttable.Rows[Linha]["Qty2UM"].ToString() == dr["Qty2UM"].ToString() &&
                                dttable.Rows[Linha]["Validade"].ToString() == dr["Validade"].ToString())
                            {
                                // Cancels this row's increment so that all merged rows share one
                                // CodLin.
                                LinhasDel--;
                                pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                                if (sMsg != "")
                                    throw new Exception("Vendas, erro atualizar linhas: " + sMsg);
                                sMigracaoStampBo = dr["StampBO"].ToString();
                                sMigracaoStampBi = dr["StampBi"].ToString();
                                sMigracaoStampLin = dr["StampLin"].ToString();
                                continue;
                            }
                            

                            // The run ends before the last row. Its shared Validade gets a zero
                            // time appended and is then formatted for the service; the key match
                            // guarantees it equals this row's expiry.
                            PrevValidade = cConversions.sysMSSDateTimeFormated(PrevValidade + "000000", 3);
                            // Equal units send the Qty sum with QtyUM, and different units send
                            // the Qty2 sum with Qty2UM. Replacing the comma turns a
                            // culture-formatted 2,5 into 2.5 for both the XML and the unquoted
                            // price query.
                            if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                            {
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dr["Description"].ToString(), dr["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                            }
                            else
                            {
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dr["Description"].ToString(), dr["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                            }
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas vendas: " + sMsg);

                            // The sums restart at zero for the next run.
                            dblAcumulado = 0.00;
                            dblAcumulado2 = 0.00;

                            // The row is marked integrated with today's date and time. This
                            // happens before the service call, so a later failure relies on the
                            // rollback in the catch block to undo it.
                            pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                            if (sMsg != "")
                                throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                            sMigracaoStampBo = dr["StampBO"].ToString();
                            sMigracaoStampBi = dr["StampBi"].ToString();
                            sMigracaoStampLin = dr["StampLin"].ToString();
                        }
                        // This is the last row of the table and closes a run, or it is the only
                        // row. The accumulated run is written here because no later row can close
                        // it. For example, a single row with Qty 4 is emitted as CodLin 1 with
                        // quantity 4.
                        if (dttable.Rows.Count == Linha)
                        {
                            PrevValidade = cConversions.sysMSSDateTimeFormated(PrevValidade + "000000", 3);
                            if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                            {
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dr["Description"].ToString(), dr["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                            }
                            else
                            {
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dr["Description"].ToString(), dr["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                            }
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas vendas: " + sMsg);

                            dblAcumulado = 0.00;
                            dblAcumulado2 = 0.00;

                            pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                            if (sMsg != "")
                                throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                            sMigracaoStampBo = dr["StampBO"].ToString();
                            sMigracaoStampBi = dr["StampBi"].ToString();
                            sMigracaoStampLin = dr["StampLin"].ToString();
                        }
                    }
                    else
                    {
                        // This row starts a new key. If the next row has the same key, the row
                        // opens a run: its quantities seed the sums, which were reset after the
                        // last emitted line, and no line is written yet.
                        if (Linha + 1 <= dttable.Rows.Count)
                        {
                            if (dttable.Rows[Linha]["StampBO"].ToString() == dr["StampBO"].ToString() && dttable.Rows[Linha]["StampBi"].ToString() == dr["StampBi"].ToString() &&
                                dttable.Rows[Linha]["Ref"].ToString() == dr["Ref"].ToString() && dttable.Rows[Linha]["Lot"].ToString() == dr["Lot"].ToString() && dttable.Rows[Linha]["Warehouse"].ToString() == dr["Warehouse"].ToString() &&
                                dttable.Rows[Linha]["WarehouseOut"].ToString() == dr["WarehouseOut"].ToString() && dttable.Rows[Linha]["Serial"].ToString() == dr["Serial"].ToString() &&
                                dttable.Rows[Linha]["QtyUM"].ToString() == dr["QtyUM"].ToString() && dttable.Rows[Linha]["Qty2UM"].ToString() == dr["Qty2UM"].ToString() &&
                                dttable.Rows[Linha]["Validade"].ToString() == dr["Validade"].ToString())
                            {
                                LinhasDel--;
                                dblAcumulado += dblQty;
                                dblAcumulado2 += dblQty2;
                                pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                                if (sMsg != "")
                                    throw new Exception("Vendas, erro atualizar linhas: " + sMsg);
                                sMigracaoStampBo = dr["StampBO"].ToString();
                                sMigracaoStampBi = dr["StampBi"].ToString();
                                sMigracaoStampLin = dr["StampLin"].ToString();
                                continue;
                            }
                            else
                            {
                                // The next row differs, so this row stands alone and its own
                                // quantities replace the sums.
                                dblAcumulado = dblQty;
                                dblAcumulado2 = dblQty2;
                            }
                        }
                        else
                        {
                            // This is the last row of the table and its key is its own, so it
                            // forms a single-row line.
                            dblAcumulado = dblQty;
                            dblAcumulado2 = dblQty2;
                        }
                        // Rows[Linha - 1] is the current row, so the line uses its own expiry,
                        // reference, warehouse, lot, description and unit.
                        PrevValidade = cConversions.sysMSSDateTimeFormated(dttable.Rows[Linha - 1]["Validade"].ToString() + "000000", 3);

                        if (dttable.Rows[Linha - 1]["QtyUM"].ToString() == dttable.Rows[Linha - 1]["Qty2UM"].ToString())
                        {
                            sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dttable.Rows[Linha - 1]["Ref"].ToString(), dttable.Rows[Linha - 1]["Warehouse"].ToString(), dttable.Rows[Linha - 1]["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dttable.Rows[Linha - 1]["Description"].ToString(), dttable.Rows[Linha - 1]["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                        }
                        else
                        {
                            sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dttable.Rows[Linha - 1]["Ref"].ToString(), dttable.Rows[Linha - 1]["Warehouse"].ToString(), dttable.Rows[Linha - 1]["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dttable.Rows[Linha - 1]["Description"].ToString(), dttable.Rows[Linha - 1]["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sCliente, "C", out sMsg);
                        }
                        if (sMsg != "")
                            throw new Exception("Erro processamento das linhas nas vendas: " + sMsg);

                        dblAcumulado = 0.00;
                        dblAcumulado2 = 0.00;

                        pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                        if (sMsg != "")
                            throw new Exception("Vendas, erro atualizar linhas: " + sMsg);
                        sMigracaoStampBo = dr["StampBO"].ToString();
                        sMigracaoStampBi = dr["StampBi"].ToString();
                        sMigracaoStampLin = dr["StampLin"].ToString();
                    }
                }
                sXML += "</doc>";
                sXML += "</AddDocVenda>";

                // Sends the body. An empty return means the service reported success and filled in
                // the type code, section and number of the created document.
                sHeader = InvokeService(RequestVendas, dtDateTime.ToString("yyyyMMddHHmmss"), sXML, out sCodTipoDoc, out sSeccao, out sNumDoc);
                if (sHeader == "")
                {
                    // Stores the number reserved above as the new counter value for this type and
                    // section, so the next document gets one more.
                    pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, true, iNumDoc, out iNumDoc, out sMsg);
                    // Builds the reference stored on the lines. For example, type X1, section 01
                    // and number 12 give "X1 01/12". When the service returned none of the three
                    // values, the text is " /", which trims to "/" and skips the write-back.
                    strval = sCodTipoDoc + " " + sSeccao + "/" + sNumDoc;
                    string sqlwhere = "";
                    if (strval.Trim() != "/")
                    {
                        // In DCO mode, sInternalStamp is placed inside IN(...) as it stands, so it
                        // must already hold a quoted, comma-separated list of StampBO values. Only
                        // integrated lines without a generated reference are updated. In other
                        // modes, every line of the single internal document gets the reference.
                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE StampBO IN(" + KappsUtils.cAppUtils.sInternalStamp + ") and Integrada = 'S' and StampDocGer = ''";
                        else
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "'";
                        cDatabase.ERP_RunQryNoResult(sqlwhere, out sMsg);

                        // The commit also sets Status F and Integrada S on the document's lines
                        // still in status A.
                        pAtualizaLinha(false, true, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out sMsg);
                    }
                }
                else
                {
                    // The service's error text becomes the exception message and ends up in sMsg
                    // through the catch block.
                    throw new Exception(sHeader);
                }
                // Checks the message left by the last database call of the success path.
                if (sMsg != "")
                    throw new Exception("Vendas, erro atualizar linhas: " + sMsg);
            }
            catch (Exception ex)
            {
                // The rollback resets the lines to status A, not integrated, with no generated
                // reference and no integration date. Its own error goes to strerro, so sMsg keeps
                // the original failure.
                strval = "";
                pAtualizaLinha(true, false, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out strerro);
                sMsg = ex.Message;
            }
            return sMsg == "";
        }
        /// <summary>
        /// Appends one &lt;Linhas&gt; element to sXML and returns the extended string. Sales and
        /// purchases both use it and are told apart by sTipoEntidade. The price comes from
        /// SP_u_Kapps_ProductPriceUSR: when the first column of its first row is "S", the second
        /// column is sent, otherwise 0. The quantity string goes into the EXEC unquoted, so it must
        /// already use a dot as decimal separator. On error, the partly extended XML comes back
        /// with sMsg set, and the callers then abandon the document.
        /// </summary>
        private static string pLinhasVendas(string sXML, string codlinha, string artigo, string armazem, string lot, string acumulado, string descricao, string unidade, string StampBo, string StampBi, string validade, string sEntidade, string sTipoEntidade, out string sMsg)
        {
            string sPreco;
            sMsg = "";
            try
            {
                sXML += "<Linhas>";
                sXML += "<CodLin>" + codlinha + "</CodLin>";
                sXML += "<CodProd>" + artigo + "</CodProd>";
                sXML += "<CodArm>" + armazem + "</CodArm>";
                sXML += "<CodLote>" + lot + "</CodLote>";
                sXML += "<Quantidade>" + acumulado + "</Quantidade>";
                sPreco = "0";
                string sCliente = "", sFornecedor = "";
                // F passes the entity as the supplier argument of the price procedure. Any other
                // type, including the C used by sales, passes it as the client argument.
                if (sTipoEntidade == "F")
                    sFornecedor = sEntidade;
                else
                    sCliente = sEntidade;

                DataTable dtPreco = KappsUtils.cDatabase.ERP_RunQryWithResult("EXEC SP_u_Kapps_ProductPriceUSR '" + SqlText(artigo) + "', '" + SqlText(lot) + "', '" + SqlText(armazem) + "', '', " + acumulado + ", '" + SqlText(sCliente) + "', '" + SqlText(sFornecedor) + "', 0, '', '" + SqlText(StampBo) + "','" + SqlText(StampBi) + "'", out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);

                // With no result row, or with a first column other than "S", the price stays "0".
                // A comma in the returned price becomes a dot.
                if (dtPreco != null && dtPreco.Rows.Count > 0)
                    if (dtPreco.Rows[0][0].ToString() == "S")
                        sPreco = dtPreco.Rows[0][1].ToString().Replace(",", ".");
                sXML += "<Preco>" + sPreco + "</Preco>";
                sXML += "<DescLinha1>0</DescLinha1>";
                sXML += "<DescLinha2>0</DescLinha2>";
                sXML += "<DescLinha3>0</DescLinha3>";
                sXML += "<ValorDesc>0</ValorDesc>";
                sXML += "<Designacao>" + descricao + "</Designacao>";
                sXML += "<DesignacaoAlternativa></DesignacaoAlternativa>";
                sXML += "<Obs></Obs>";
                // The unit code is sent as CodTipoMovStock only when the SendysIntegraUnidade
                // setting is on. Otherwise the element goes out empty.
                if (KappsUtils.cAppUtils.SendysIntegraUnidade)
                    sXML += "<CodTipoMovStock>" + unidade + "</CodTipoMovStock>";
                else
                    sXML += "<CodTipoMovStock></CodTipoMovStock>";
                sXML += "<DataValidade>" + validade + "</DataValidade>";
                // In DCO mode, lines with a StampBi carry a DocOrigem block with empty codes and
                // zero number and line.
                if (KappsUtils.cAppUtils.sDocTipo == "DCO" && StampBi != "")
                {
                    sXML += "<DocOrigem>";
                    sXML += "<CodDocTipo></CodDocTipo>";
                    sXML += "<CodSeccao></CodSeccao>";
                    sXML += "<NumDoc>0</NumDoc>";
                    sXML += "<CodLin>0</CodLin>";
                    sXML += "</DocOrigem>";
                }
                sXML += "</Linhas>";
            }
            catch (Exception ex)
            {
                // The message and stack trace together reach the caller, which prefixes them and
                // throws.
                sMsg = ex.Message + ex.StackTrace;
            }
            return sXML;
        }
        #endregion
        #region "COMPRAS"
        /// <summary>
        /// Purchase counterpart of pDocVendas. It uses the same row merging, numbering, marking,
        /// commit and rollback, but the first row's entity is a supplier, sent with TipoEntidade F,
        /// and the body is AddDocCompra. bDoDocumento keeps its initial false here, so every
        /// per-line update receives bnew false. Returns true when sMsg ends empty.
        /// </summary>
        public static bool pDocCompras(DataTable dttable, string sMoeda, string sRegimeIva, out string sMsg)
        {
            sMsg = "";
            string sNumDoc = "", sCodTipoDoc = "", strval = "", sEntity = "";
            int LinhasDel = 0, Linha = 0;
            string PrevBiStamp = "", PrevBoStamp = "", PrevRef = "", PrevLote = "", PrevValidade = "", PrevWarehouse = "", PrevArmOut = "", PrevSerial = "", PrevQtyUM = "", PrevQty2UM = "";
            string sFornecedor = "", sHeader, sSeccao, sMigracaoStampBi = "", sMigracaoStampBo = "", sMigracaoStampLin = "";
            double dblAcumulado = 0.00, dblAcumulado2 = 0.00, dblQty = 0.00, dblQty2 = 0.00;
            bool bDoDocumento = false;
            int iNumDoc = 0;

            try
            {
                // Rejects a null or empty table before reserving a number. The catch block still
                // runs the rollback, with empty stamps.
                if (dttable == null || dttable.Rows.Count <= 0)
                    throw new Exception("Documento sem linhas");

                // The supplier, DocNumber and ExternalDocNum come from the first row only.
                // ExternalDocNum is sent as DocRef before the loop reuses sMigracaoStampBi for row
                // stamps.
                sFornecedor = dttable.Rows[0]["EntityNumber"].ToString();
                if (dttable.Rows[0]["DocNumber"].ToString() != "")
                    sNumDoc = dttable.Rows[0]["DocNumber"].ToString();
                if (dttable.Rows[0]["ExternalDocNum"].ToString() != "")
                    sMigracaoStampBi = dttable.Rows[0]["ExternalDocNum"].ToString();

                // Loads the purchase URL, SOAP action and credentials; InvokeService below depends
                // on them.
                GetParameters(RequestCompras);

                //header
                string sXML = "<AddDocCompra xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\" > ";
                sXML += "<doc>";
                sXML += "<CodDocTipo>" + cAppUtils.sTipoDoc + "</CodDocTipo>";
                sXML += "<CodSeccao>" + cAppUtils.sSeccao + "</CodSeccao>";
                if (sMoeda == "")
                {
                    sXML += "<CodMoeda>EUR</CodMoeda>";
                }
                else
                {
                    sXML += "<CodMoeda>" + sMoeda + "</CodMoeda>";
                }
                DateTime dtDateTime = DateTime.Now.Date;
                sXML += "<DataDoc>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataDoc>";
                sXML += "<IVARegime>" + sRegimeIva + "</IVARegime>";
                sXML += "<SujeitoIVA>1</SujeitoIVA>";
                sXML += "<CodVendedor/>";
                sXML += "<CodActividade/>";
                sXML += "<CodCobrador/>";
                sXML += "<CodZona/>";
                sXML += "<CodEstado/>";
                sXML += "<PercDescFinanceiro>0</PercDescFinanceiro>";
                sXML += "<PercDescGlobal>0</PercDescGlobal>";
                sXML += "<CodObraProj/>";
                // Reserves the next number without storing it. The counter is written back only
                // after the service succeeds.
                pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, false, 0, out iNumDoc, out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
                sXML += "<NumDocAuxiliar>" + iNumDoc.ToString() + "</NumDocAuxiliar>";
                sXML += "<DocRef>" + sMigracaoStampBi + "</DocRef>";
                sXML += "<DataProximaVisita>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataProximaVisita>";
                sXML += "<DataAux>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataAux>";
                sXML += "<DataVencimento>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataVencimento>";
                sXML += "<Obs/>";
                sXML += "<Obs1/>";
                sXML += "<Obs2/>";
                sXML += "<Obs3/>";
                sXML += "<Viatura></Viatura>";
                sXML += "<DesbloqueiaEntidade>1</DesbloqueiaEntidade>";
                //Entidade
                sXML += "<Entidade>";
                sXML += "<CodEntidade>" + sFornecedor + "</CodEntidade>";
                sXML += "<DadosEntidade>";
                sXML += "<Nome></Nome>";
                sXML += "<Contacto/>";
                sXML += "<Morada></Morada>";
                sXML += "<Localidade></Localidade>";
                sXML += "<CodPostal></CodPostal>";
                sXML += "<CodPostal2>0</CodPostal2>";
                sXML += "<CodPostalLocal></CodPostalLocal>";
                sXML += "<Telefone/>";
                sXML += "<Email/>";
                sXML += "<Fax/>";
                sXML += "<Pais></Pais>";
                sXML += "<NIF></NIF>";
                sXML += "</DadosEntidade>";
                sXML += "<TipoEntidade>F</TipoEntidade>";
                sXML += "</Entidade>";
                //Entidade
                sXML += "<DadosEntrega>";
                sXML += "<Nome></Nome>";
                sXML += "<Contacto></Contacto>";
                sXML += "<Morada></Morada>";
                sXML += "<Localidade></Localidade>";
                sXML += "<CodPostal></CodPostal>";
                sXML += "<CodPostal2>0</CodPostal2>";
                sXML += "<CodPostalLocal></CodPostalLocal>";
                sXML += "<Telefone></Telefone>";
                sXML += "<Email></Email>";
                sXML += "<Fax></Fax>";
                sXML += "<Pais></Pais>";
                sXML += "<NIF></NIF>";
                sXML += "</DadosEntrega>";

                // Same merge rules and numbering as the sales loop: adjacent rows with an equal
                // ten-field key become one line whose quantity is their sum, and LinhasDel keeps
                // CodLin free of gaps.
                foreach (DataRow dr in dttable.Rows)
                {
                    LinhasDel++;
                    Linha++;
                    if (Linha == 1)
                    {
                        PrevBoStamp = dr["StampBo"].ToString();
                        PrevBiStamp = dr["StampBi"].ToString();
                        PrevRef = dr["Ref"].ToString();
                        PrevLote = dr["Lot"].ToString();
                        PrevValidade = dr["Validade"].ToString();
                        PrevWarehouse = dr["Warehouse"].ToString();
                        PrevArmOut = dr["WarehouseOut"].ToString();
                        PrevSerial = dr["Serial"].ToString();
                        PrevQtyUM = dr["QtyUM"].ToString();
                        PrevQty2UM = dr["Qty2UM"].ToString();
                    }
                    else
                    {
                        PrevBoStamp = dttable.Rows[Linha - 2]["StampBo"].ToString();
                        PrevBiStamp = dttable.Rows[Linha - 2]["StampBi"].ToString();
                        PrevRef = dttable.Rows[Linha - 2]["Ref"].ToString();
                        PrevLote = dttable.Rows[Linha - 2]["Lot"].ToString();
                        PrevValidade = dttable.Rows[Linha - 2]["Validade"].ToString();
                        PrevWarehouse = dttable.Rows[Linha - 2]["Warehouse"].ToString();
                        PrevArmOut = dttable.Rows[Linha - 2]["WarehouseOut"].ToString();
                        PrevSerial = dttable.Rows[Linha - 2]["Serial"].ToString();
                        PrevQtyUM = dttable.Rows[Linha - 2]["QtyUM"].ToString();
                        PrevQty2UM = dttable.Rows[Linha - 2]["Qty2UM"].ToString();
                    }

                    dblQty = cConversions.sysStringToDouble(dr["Qty"].ToString());
                    dblQty2 = cConversions.sysStringToDouble(dr["Qty2"].ToString());

                    // The row continues the previous row's run, so its quantities join the sums
                    // before the code checks whether the next row extends it.
                    if (PrevBoStamp == dr["StampBO"].ToString() && PrevBiStamp == dr["StampBi"].ToString() &&
                        PrevRef == dr["Ref"].ToString() && PrevLote == dr["Lot"].ToString() && PrevWarehouse == dr["Warehouse"].ToString() &&
                        PrevArmOut == dr["WarehouseOut"].ToString() && PrevSerial == dr["Serial"].ToString() && PrevQtyUM == dr["QtyUM"].ToString() && PrevQty2UM == dr["Qty2UM"].ToString() &&
                        PrevValidade == dr["Validade"].ToString())
                    {
                        dblAcumulado += dblQty;
                        dblAcumulado2 += dblQty2;

                        if (dttable.Rows.Count > Linha)
                        {
                            if (dttable.Rows[Linha]["StampBO"].ToString() == dr["StampBO"].ToString() && dttable.Rows[Linha]["StampBi"].ToString() == dr["StampBi"].ToString() &&
                                dttable.Rows[Linha]["Ref"].ToString() == dr["Ref"].ToString() && dttable.Rows[Linha]["Lot"].ToString() == dr["Lot"].ToString() && dttable.Rows[Linha]["Warehouse"].ToString() == dr["Warehouse"].ToString() &&
                                dttable.Rows[Linha]["WarehouseOut"].ToString() == dr["WarehouseOut"].ToString() && dttable.Rows[Linha]["Serial"].ToString() == dr["Serial"].ToString() &&
                                dttable.Rows[Linha]["QtyUM"].ToString() == dr["QtyUM"].ToString() && dttable.Rows[Linha]["Qty2UM"].ToString() == dr["Qty2UM"].ToString() &&
                                dttable.Rows[Linha]["Validade"].ToString() == dr["Validade"].ToString())
                            {
                                // The next row has the same key, so this row shares the coming
                                // line's CodLin and is only marked integrated.
                                LinhasDel--;
                                pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                                if (sMsg != "")
                                    throw new Exception("Erro processamento das linhas nas compras 4: " + sMsg);
                                sMigracaoStampBo = dr["StampBO"].ToString();
                                sMigracaoStampBi = dr["StampBi"].ToString();
                                sMigracaoStampLin = dr["StampLin"].ToString();
                                continue;
                            }
                            // The run closes before the last row. Its shared expiry gets a zero
                            // time and is formatted, and the Qty or Qty2 sum is chosen by unit
                            // equality.
                            PrevValidade = cConversions.sysMSSDateTimeFormated(PrevValidade + "000000", 3);
                            if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dr["Description"].ToString(), dr["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                            else
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dr["Description"].ToString(), dr["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas compras 5: " + sMsg);

                            dblAcumulado = 0.00;
                            dblAcumulado2 = 0.00;

                            pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas compras 6: " + sMsg);
                            sMigracaoStampBo = dr["StampBO"].ToString();
                            sMigracaoStampBi = dr["StampBi"].ToString();
                            sMigracaoStampLin = dr["StampLin"].ToString();
                        }
                        // The last row closes its run, or a one-row table emits its only line
                        // here.
                        if (dttable.Rows.Count == Linha)
                        {
                            PrevValidade = cConversions.sysMSSDateTimeFormated(PrevValidade + "000000", 3);
                            if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dr["Description"].ToString(), dr["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                            else
                                sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dr["Ref"].ToString(), dr["Warehouse"].ToString(), dr["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dr["Description"].ToString(), dr["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas compras 7: " + sMsg);

                            dblAcumulado = 0.00;
                            dblAcumulado2 = 0.00;

                            pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                            if (sMsg != "")
                                throw new Exception("Erro processamento das linhas nas compras 8: " + sMsg);
                            sMigracaoStampBo = dr["StampBO"].ToString();
                            sMigracaoStampBi = dr["StampBi"].ToString();
                            sMigracaoStampLin = dr["StampLin"].ToString();
                        }
                    }
                    else
                    {
                        // This row starts a new key. When the next row matches, the row seeds the
                        // sums and waits; otherwise its own quantities are sent at once.
                        if (Linha + 1 <= dttable.Rows.Count)
                        {
                            if (dttable.Rows[Linha]["StampBO"].ToString() == dr["StampBO"].ToString() && dttable.Rows[Linha]["StampBi"].ToString() == dr["StampBi"].ToString() &&
                                dttable.Rows[Linha]["Ref"].ToString() == dr["Ref"].ToString() && dttable.Rows[Linha]["Lot"].ToString() == dr["Lot"].ToString() && dttable.Rows[Linha]["Warehouse"].ToString() == dr["Warehouse"].ToString() &&
                                dttable.Rows[Linha]["WarehouseOut"].ToString() == dr["WarehouseOut"].ToString() && dttable.Rows[Linha]["Serial"].ToString() == dr["Serial"].ToString() &&
                                dttable.Rows[Linha]["QtyUM"].ToString() == dr["QtyUM"].ToString() && dttable.Rows[Linha]["Qty2UM"].ToString() == dr["Qty2UM"].ToString() &&
                                dttable.Rows[Linha]["Validade"].ToString() == dr["Validade"].ToString())
                            {
                                LinhasDel--;
                                dblAcumulado += dblQty;
                                dblAcumulado2 += dblQty2;
                                pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                                if (sMsg != "")
                                    throw new Exception("Erro processamento das linhas nas compras 9: " + sMsg);
                                sMigracaoStampBo = dr["StampBO"].ToString();
                                sMigracaoStampBi = dr["StampBi"].ToString();
                                sMigracaoStampLin = dr["StampLin"].ToString();
                                continue;
                            }
                            else
                            {
                                dblAcumulado = dblQty;
                                dblAcumulado2 = dblQty2;
                            }
                        }
                        else
                        {
                            dblAcumulado = dblQty;
                            dblAcumulado2 = dblQty2;
                        }
                        // The current row, Rows[Linha - 1], supplies expiry, reference, warehouse,
                        // lot, description and unit for this line.
                        PrevValidade = cConversions.sysMSSDateTimeFormated(dttable.Rows[Linha - 1]["Validade"].ToString() + "000000", 3);

                        if (dttable.Rows[Linha - 1]["QtyUM"].ToString() == dttable.Rows[Linha - 1]["Qty2UM"].ToString())
                            sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dttable.Rows[Linha - 1]["Ref"].ToString(), dttable.Rows[Linha - 1]["Warehouse"].ToString(), dttable.Rows[Linha - 1]["Lot"].ToString(), dblAcumulado.ToString().Replace(",", "."), dttable.Rows[Linha - 1]["Description"].ToString(), dttable.Rows[Linha - 1]["QtyUM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                        else
                            sXML = pLinhasVendas(sXML, LinhasDel.ToString(), dttable.Rows[Linha - 1]["Ref"].ToString(), dttable.Rows[Linha - 1]["Warehouse"].ToString(), dttable.Rows[Linha - 1]["Lot"].ToString(), dblAcumulado2.ToString().Replace(",", "."), dttable.Rows[Linha - 1]["Description"].ToString(), dttable.Rows[Linha - 1]["Qty2UM"].ToString(), dr["StampBO"].ToString(), dr["StampBi"].ToString(), PrevValidade, sFornecedor, "F", out sMsg);
                        if (sMsg != "")
                            throw new Exception("Erro processamento das linhas nas compras 1: " + sMsg);

                        dblAcumulado = 0.00;
                        dblAcumulado2 = 0.00;

                        pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, bDoDocumento, out sMsg);
                        if (sMsg != "")
                            throw new Exception("Erro processamento das linhas nas compras 2: " + sMsg);
                        sMigracaoStampBo = dr["StampBO"].ToString();
                        sMigracaoStampBi = dr["StampBi"].ToString();
                        sMigracaoStampLin = dr["StampLin"].ToString();
                    }
                }
                sXML += "</doc>";
                sXML += "</AddDocCompra>";

                // An empty return means success, with the created document's type, section and
                // number in the out values.
                sHeader = InvokeService(RequestCompras, dtDateTime.ToString("yyyyMMddHHmmss"), sXML, out sCodTipoDoc, out sSeccao, out sNumDoc);
                if (sHeader == "")
                {
                    pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, true, iNumDoc, out iNumDoc, out sMsg);
                    strval = sCodTipoDoc + " " + sSeccao + "/" + sNumDoc;

                    string sqlwhere = "";
                    
                    // A result of only "/" means the service returned no identifying values, so no
                    // reference is written and no commit is made.
                    if (strval.Trim() != "/")
                    {
                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE StampBO IN(" + KappsUtils.cAppUtils.sInternalStamp + ") and Integrada = 'S' and StampDocGer = ''";
                        else
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "'";
                        cDatabase.ERP_RunQryNoResult(sqlwhere, out sMsg);

                        pAtualizaLinha(false, true, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out sMsg);
                    }
                }
                else
                {
                    throw new Exception(sHeader);
                }
                if (sMsg != "")
                    throw new Exception("Erro processamento das linhas nas compras 3: " + sMsg);
            }
            catch (Exception ex)
            {
                // The original failure is kept in sMsg, and the rollback's own error goes to
                // strerro.
                sMsg = ex.Message;
                strval = "";
                pAtualizaLinha(true, false, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out strerro);
            }
            return sMsg == "";
        }
        #endregion
        #region "INVENTARIO"
        /// <summary>
        /// Sends the counted lines of dtLin as one AddInventario request and, on success, advances
        /// the counter and closes the stock lines. The header comes from the first row of dtCab.
        /// Lines are not merged and are numbered in table order. Nothing is marked before the call,
        /// so a failure leaves the local tables unchanged and no rollback is needed. Returns true
        /// when sMsg ends empty.
        /// </summary>
        public static bool pInventario(DataTable dtCab, DataTable dtLin, string sMoeda, string sTipodoc, int TipoContagem, out string sMsg)
        {
            sMsg = "";
            string sCodTipoDoc = "", strval = "", sSeccao = "", sNumDoc = "";
            int linha = 0, iNumDoc = 0;

            try
            {
                // Only the header table is checked. A null dtLin fails in the loop and ends in the
                // catch with the runtime's message, and an empty one sends an inventory with no
                // lines.
                if (dtCab == null || dtCab.Rows.Count <= 0)
                    throw new Exception("Documento sem cabeçalho.");

                GetParameters(RequestInv);

                //header
                string sXML = "<AddInventario xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Inventario\" > ";
                sXML += "<inv>";
                // The reserved number forms the inventory code: section 01 and number 7 give
                // "I017".
                pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, false, 0, out iNumDoc, out sMsg);
                sXML += "<CodInventario>I" + cAppUtils.sSeccao + iNumDoc.ToString() + "</CodInventario>";
                sXML += "<Designacao>" + dtCab.Rows[0]["DocumentName"].ToString() + "</Designacao>";
                if (sMoeda == "")
                {
                    sXML += "<CodMoeda>EUR</CodMoeda>";
                }
                else
                {
                    sXML += "<CodMoeda>" + sMoeda + "</CodMoeda>";
                }

                string sMsgErroRet = "";

                KappsUtils.cAppUtils.AddLog("xml", dtCab.Rows[0]["DocDate"].ToString(), 6, out sMsgErroRet, true);

                // DocDate is parsed with the current culture's rules and passed on as
                // yyyyMMddHHmmss. It dates both the inventory and the SOAP processing header,
                // whereas the other documents use today.
                DateTime cDate = DateTime.Parse(dtCab.Rows[0]["DocDate"].ToString());
                string dtDateTime = cDate.ToString("yyyyMMddHHmmss");

                KappsUtils.cAppUtils.AddLog("xml", dtDateTime, 6, out sMsgErroRet, true);


                sXML += "<Data>" + cConversions.sysMSSDateTimeFormated(dtDateTime, 3) + "</Data>";
                KappsUtils.cAppUtils.AddLog("xml", cConversions.sysMSSDateTimeFormated(dtDateTime, 3), 6, out sMsgErroRet, true);
                sXML += "<Fisico>1</Fisico>";
                foreach (DataRow dr in dtLin.Rows)
                {
                    linha++;
                    sXML += "<Linhas>";
                    sXML += "<CodLin>" + linha.ToString() + "</CodLin>";
                    sXML += "<CodProd>" + dr["Ref"].ToString() + "</CodProd>";
                    sXML += "<CodArm>" + dr["Warehouse"].ToString() + "</CodArm>";
                    sXML += "<CodLote>" + dr["Lot"].ToString() + "</CodLote>";
                    // Qty is sent as stored, with only a comma turned into a dot.
                    sXML += "<Quantidade>" + dr["Qty"].ToString().Replace(",", ".") + "</Quantidade>";
                    sXML += "</Linhas>";
                }
                sXML += "</inv>";
                sXML += "</AddInventario>";

                // An empty return means the service accepted the inventory.
                strval = InvokeService(RequestInv, dtDateTime, sXML, out sCodTipoDoc, out sSeccao, out sNumDoc);
                if (strval == "")
                {
                    pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, true, iNumDoc, out iNumDoc, out sMsg);

                    // Lines are matched by OrigStampHeader unless TipoContagem is 2. In that case
                    // the header row in u_Kapps_StockDocs is closed too and the lines are matched
                    // by InternalStampDoc. Only lines not yet synchronised are updated; they get
                    // Status C, the integration user and the server time.
                    string StampHeader = "OrigStampHeader";
                    if (TipoContagem == 2)
                    {
                        StampHeader = "InternalStampDoc";
                        cDatabase.ERP_RunQryNoResult("UPDATE u_Kapps_StockDocs SET Syncr = 'S', Status = 'C' WHERE Stamp = '" + SqlText(cAppUtils.sInternalStamp) + "'", out sMsg);
                        if (sMsg != "")
                            throw new Exception(sMsg);
                    }

                    cDatabase.ERP_RunQryNoResult("UPDATE u_Kapps_StockLines SET Syncr = 'S', Status = 'C', SyncrDate=GETDATE(), SyncrUser='" + SqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' WHERE " + StampHeader + " = '" + SqlText(cAppUtils.sInternalStamp) + "' and Syncr <>'S'", out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);
                }
                else
                {
                    // The service's error text becomes sMsg through the catch block.
                    throw new Exception(strval);
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            return sMsg == "";
        }
        #endregion
        #region "ENTRADA DE STOCK"
        /// <summary>
        /// Builds an AddDocSTK stock-entry document with one line per row and no merging, looking
        /// up a price for each line. Commit and rollback follow the sales path through the shorter
        /// pAtualizaLinha overload. Rows are marked integrated as they are added, so a failure
        /// anywhere resets them in the catch block. Returns true when sMsg ends empty.
        /// </summary>
        public static bool pEntradaStock(DataTable dttable, string sMoeda, out string sMsg)
        {
            sMsg = "";
            string sCodTipoDoc = "", strval = "", sSeccao = "", sNumDoc = "", sEntity = "";
            int Linha = 0, iNumDoc = 0;
            string sMigracaoStampBi = "", sMigracaoStampBo = "", sMigracaoStampLin = "";
            string Validade;

            try
            {
                if (dttable == null || dttable.Rows.Count <= 0)
                    throw new Exception("Documento sem linhas");

                // DocNumber and ExternalDocNum come from the first row. ExternalDocNum is sent as
                // DocRef before the loop reuses sMigracaoStampBi.
                if (dttable.Rows[0]["DocNumber"].ToString() != "")
                    sNumDoc = dttable.Rows[0]["DocNumber"].ToString();
                if (dttable.Rows[0]["ExternalDocNum"].ToString() != "")
                    sMigracaoStampBi = dttable.Rows[0]["ExternalDocNum"].ToString();

                // Loads the stock-entry URL, SOAP action and credentials before InvokeService
                // needs them.
                GetParameters(RequestEntStock);

                //header
                string sXML = "<AddDocSTK xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\" > ";
                sXML += "<doc>";
                sXML += "<CodDocTipo>" + cAppUtils.sTipoDoc + "</CodDocTipo>";
                sXML += "<CodSeccao>" + cAppUtils.sSeccao + "</CodSeccao>";
                if (sMoeda == "")
                {
                    sXML += "<CodMoeda>EUR</CodMoeda>";
                }
                else
                {
                    sXML += "<CodMoeda>" + sMoeda + "</CodMoeda>";
                }
                DateTime dtDateTime = DateTime.Now.Date;
                sXML += "<DataDoc>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataDoc>";
                sXML += "<CodEstado></CodEstado>";
                sXML += "<CodProjecto></CodProjecto>";
                // Reserves the next number without storing it; the counter advances only after
                // success.
                pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, false, 0, out iNumDoc, out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
                sXML += "<NumDocAuxiliar>" + iNumDoc.ToString() + "</NumDocAuxiliar>";
                sXML += "<DocRef>" + sMigracaoStampBi + "</DocRef>";
                sXML += "<Obs></Obs>";
                sXML += "<Obs1></Obs1>";
                sXML += "<Obs2></Obs2>";
                sXML += "<Obs3></Obs3>";
                foreach (DataRow dr in dttable.Rows)
                {
                    Linha++;
                    // dtValidade is read only when Validade is non-empty. An empty Validade sends
                    // the document date, which is today.
                    DateTime dtValidade = new DateTime();
                    if (dr["Validade"].ToString() != "")
                    {
                        dtValidade = cConversions.sysMSSDateToDateTime(dr["Validade"].ToString());
                        //releditadas é quando a validade é menor que a data atual, estamos a passar a data atual em vez da Validade que é inferior a data atual pois nao pode crear documentos retroactivos a uma data de correntes
                        if (dtValidade < DateTime.Now.Date)
                        {
                            Validade = cConversions.sysMSSDateTimeFormated(DateTime.Now.Date.ToString("yyyyMMddHHmmss"), 3);
                        }
                        else
                        {
                            Validade = cConversions.sysMSSDateTimeFormated(dtValidade.ToString("yyyyMMddHHmmss"), 3);
                        }

                    }
                    else
                    {
                        Validade = cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3);
                    }
                    sXML += "<Linhas>";
                    sXML += "<CodLin>" + Linha.ToString() + "</CodLin>";
                    sXML += "<CodProd>" + dr["Ref"].ToString() + "</CodProd>";
                    sXML += "<CodArm>" + dr["Warehouse"].ToString() + "</CodArm>";
                    sXML += "<CodLote>" + dr["Lot"].ToString() + "</CodLote>";
                    // Qty is sent when both units match and Qty2 otherwise, matching the
                    // CodTipoMovStock choice further down.
                    if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                    {
                        sXML += "<Quantidade>" + dr["Qty"].ToString().Replace(",", ".") + "</Quantidade>";
                    }
                    else
                    {
                        sXML += "<Quantidade>" + dr["Qty2"].ToString().Replace(",", ".") + "</Quantidade>";
                    }
                    string sPreco = "0";
                    // Runs the price lookup with mode argument 4 and the document type, and
                    // without an entity. It passes Qty2 as the quantity whichever quantity the
                    // line sends.
                    DataTable dtPreco = KappsUtils.cDatabase.ERP_RunQryWithResult("EXEC SP_u_Kapps_ProductPriceUSR '" + SqlText(dr["Ref"].ToString()) + "', '" + SqlText(dr["Lot"].ToString()) + "', '" + SqlText(dr["Warehouse"].ToString()) + "', '', " + dr["Qty2"].ToString().Replace(",", ".") + ", '', '', 4, '" + SqlText(KappsUtils.cAppUtils.sTipoDoc) + "', '',''", out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);

                    // Only a first column of "S" supplies a price; otherwise 0 is sent.
                    if (dtPreco != null && dtPreco.Rows.Count > 0)
                        if (dtPreco.Rows[0][0].ToString() == "S")
                            sPreco = dtPreco.Rows[0][1].ToString().Replace(",", ".");
                    sXML += "<Preco>" + sPreco + "</Preco>";
                    sXML += "<Designacao>" + dr["Description"].ToString() + "</Designacao>";
                    sXML += "<DesignacaoAlternativa></DesignacaoAlternativa>";
                    sXML += "<Obs></Obs>";
                    if (KappsUtils.cAppUtils.SendysIntegraUnidade)
                    {
                        if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                        {
                            sXML += "<CodTipoMovStock>" + dr["QtyUM"].ToString() + "</CodTipoMovStock>";
                        }
                        else
                        {
                            sXML += "<CodTipoMovStock>" + dr["Qty2UM"].ToString() + "</CodTipoMovStock>";
                        }
                    }
                    else
                    {
                        sXML += "<CodTipoMovStock></CodTipoMovStock>";
                    }
                    sXML += "<DataValidade>" + Validade + "</DataValidade>";
                    sXML += "</Linhas>";

                    // Marks the row integrated before the service call. A later failure undoes it
                    // through the catch block's rollback.
                    pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, out sMsg);
                    if (sMsg != "")
                        throw new Exception("Erro processamento das linhas nas Entradas de Stock: " + sMsg);
                    sMigracaoStampBo = dr["StampBO"].ToString();
                    sMigracaoStampBi = dr["StampBi"].ToString();
                    sMigracaoStampLin = dr["StampLin"].ToString();
                }
                sXML += "</doc>";
                sXML += "</AddDocSTK>";

                // An empty return means the service created the document and filled its type,
                // section and number.
                strval = InvokeService(RequestEntStock, dtDateTime.ToString("yyyyMMddHHmmss"), sXML, out sCodTipoDoc, out sSeccao, out sNumDoc);
                if (strval == "")
                {
                    pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, true, iNumDoc, out iNumDoc, out sMsg);
                    // Forms the reference stored on the lines, such as "X1 01/12". A result of
                    // only "/" skips the write-back.
                    strval = sCodTipoDoc + " " + sSeccao + "/" + sNumDoc;
                    string sqlwhere = "";
                    if (strval.Trim() != "/")
                    {
                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE StampBO IN(" + KappsUtils.cAppUtils.sInternalStamp + ") and Integrada = 'S' and StampDocGer = ''";
                        else
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "'";
                        cDatabase.ERP_RunQryNoResult(sqlwhere, out sMsg);

                        pAtualizaLinha(false, true, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out sMsg);
                    }
                }
                else
                {
                    throw new Exception(strval);
                }
                if (sMsg != "")
                    throw new Exception("Erro processamento das linhas nas Entradas de Stock: " + sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                strval = "";
                // Resets the lines of the document. The rollback's own error goes to strerro, so
                // sMsg keeps the original failure.
                pAtualizaLinha(true, false, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out strerro);
            }
            return sMsg == "";
        }
        #endregion
        #region "TRANSFERENCIAS"
        /// <summary>
        /// Same structure as pEntradaStock, but the body is AddDocSTKT. Each line leaves from its
        /// own Warehouse, and the first row's WarehouseOut is sent once in the header as
        /// CodArmDestino. Returns true when sMsg ends empty.
        /// </summary>
        public static bool pTransferencia(DataTable dttable, string sMoeda, out string sMsg)
        {            
            sMsg = "";
            string sCodTipoDoc = "", strval = "", sSeccao = "", sNumDoc = "", sEntity = "";
            int Linha = 0, iNumDoc = 0;
            string sMigracaoStampBi = "", sMigracaoStampBo = "", sMigracaoStampLin = "";
            string Validade;

            try
            {
                if (dttable == null || dttable.Rows.Count <= 0)
                    throw new Exception("Documento sem linhas");

                if (dttable.Rows[0]["DocNumber"].ToString() != "")
                    sNumDoc = dttable.Rows[0]["DocNumber"].ToString();
                if (dttable.Rows[0]["ExternalDocNum"].ToString() != "")
                    sMigracaoStampBi = dttable.Rows[0]["ExternalDocNum"].ToString();

                // Loads the transfer URL, SOAP action and credentials before InvokeService needs
                // them.
                GetParameters(RequestTransf);

                //header
                string sXML = "<AddDocSTKT xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\" > ";
                sXML += "<doc>";
                sXML += "<CodDocTipo>" + cAppUtils.sTipoDoc + "</CodDocTipo>";
                sXML += "<CodSeccao>" + cAppUtils.sSeccao + "</CodSeccao>";
                if (sMoeda == "")
                {
                    sXML += "<CodMoeda>EUR</CodMoeda>";
                }
                else
                {
                    sXML += "<CodMoeda>" + sMoeda + "</CodMoeda>";
                }
                DateTime dtDateTime = DateTime.Now.Date;
                sXML += "<DataDoc>" + cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3) + "</DataDoc>";
                sXML += "<CodEstado></CodEstado>";
                sXML += "<CodProjecto></CodProjecto>";
                // Reserves the next number without storing it; it is written back only after
                // success.
                pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, false, 0, out iNumDoc, out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
                sXML += "<NumDocAuxiliar>" + iNumDoc.ToString() + "</NumDocAuxiliar>";
                sXML += "<DocRef>" + sMigracaoStampBi + "</DocRef>";
                sXML += "<Obs></Obs>";
                sXML += "<Obs1></Obs1>";
                sXML += "<Obs2></Obs2>";
                sXML += "<Obs3></Obs3>";
                // Only the first row's WarehouseOut is checked and used. An empty value stops the
                // transfer before any line is marked, although the catch block still calls the
                // rollback.
                if(dttable.Rows[0]["WarehouseOut"].ToString() == "")
                    throw new Exception("O armazém de saída não está definido!");
                sXML += "<CodArmDestino>" + dttable.Rows[0]["WarehouseOut"].ToString() + "</CodArmDestino>"; 
                foreach (DataRow dr in dttable.Rows)
                {
                    Linha++;
                    DateTime dtValidade = new DateTime();
                    // An empty Validade sends the document date. A past date is replaced by today,
                    // as the inline note explains, and a later date is kept.
                    if (dr["Validade"].ToString() != "")
                    {
                        dtValidade = cConversions.sysMSSDateToDateTime(dr["Validade"].ToString());
                        //resolvido antiga validade, tem de dar data atual pois nao se pode criar documentos antigos
                        if (dtValidade < DateTime.Now.Date)
                        {
                            Validade = cConversions.sysMSSDateTimeFormated(DateTime.Now.Date.ToString("yyyyMMddHHmmss"), 3);
                        }
                        else
                        {
                            Validade = cConversions.sysMSSDateTimeFormated(dtValidade.ToString("yyyyMMddHHmmss"), 3);
                        }

                    }
                    else
                    {
                        Validade = cConversions.sysMSSDateTimeFormated(dtDateTime.ToString("yyyyMMddHHmmss"), 3);
                    }
                    sXML += "<Linhas>";
                    sXML += "<CodLin>" + Linha.ToString() + "</CodLin>";
                    sXML += "<CodProd>" + dr["Ref"].ToString() + "</CodProd>";
                    sXML += "<CodArm>" + dr["Warehouse"].ToString() + "</CodArm>";
                    sXML += "<CodLote>" + dr["Lot"].ToString() + "</CodLote>";
                    // Qty is sent when both units match and Qty2 otherwise, consistent with the
                    // unit sent in CodTipoMovStock.
                    if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                    {
                        sXML += "<Quantidade>" + dr["Qty"].ToString().Replace(",", ".") + "</Quantidade>";
                    }
                    else
                    {
                        sXML += "<Quantidade>" + dr["Qty2"].ToString().Replace(",", ".") + "</Quantidade>";
                    }
                    string sPreco = "0";
                    // Runs the same price lookup as stock entries: mode argument 4, the document
                    // type, no entity and Qty2 as quantity.
                    DataTable dtPreco = KappsUtils.cDatabase.ERP_RunQryWithResult("EXEC SP_u_Kapps_ProductPriceUSR '" + SqlText(dr["Ref"].ToString()) + "', '" + SqlText(dr["Lot"].ToString()) + "', '" + SqlText(dr["Warehouse"].ToString()) + "', '', " + dr["Qty2"].ToString().Replace(",", ".") + ", '', '', 4, '" + SqlText(KappsUtils.cAppUtils.sTipoDoc) + "', '',''", out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);

                    if (dtPreco != null && dtPreco.Rows.Count > 0)
                        if (dtPreco.Rows[0][0].ToString() == "S")
                            sPreco = dtPreco.Rows[0][1].ToString().Replace(",", ".");
                    sXML += "<Preco>" + sPreco + "</Preco>";
                    sXML += "<Designacao>" + dr["Description"].ToString() + "</Designacao>";
                    sXML += "<DesignacaoAlternativa></DesignacaoAlternativa>";
                    sXML += "<Obs></Obs>";
                    if (KappsUtils.cAppUtils.SendysIntegraUnidade)
                    {
                        if (dr["QtyUM"].ToString() == dr["Qty2UM"].ToString())
                        {
                            sXML += "<CodTipoMovStock>" + dr["QtyUM"].ToString() + "</CodTipoMovStock>";
                        }
                        else
                        {
                            sXML += "<CodTipoMovStock>" + dr["Qty2UM"].ToString() + "</CodTipoMovStock>";
                        }
                    }
                    else
                    {
                        sXML += "<CodTipoMovStock></CodTipoMovStock>";
                    }
                    sXML += "<DataValidade>" + Validade + "</DataValidade>";
                    sXML += "</Linhas>";

                    // Marks the row integrated before sending. A failure later resets it through
                    // the rollback in the catch block.
                    pAtualizaLinha(false, false, dr["StampBO"].ToString(), dr["StampBi"].ToString(), dr["StampLin"].ToString(), sEntity, out sMsg);
                    if (sMsg != "")
                        throw new Exception("Erro processamento das linhas nas Transferencias de Stock: " + sMsg);
                    sMigracaoStampBo = dr["StampBO"].ToString();
                    sMigracaoStampBi = dr["StampBi"].ToString();
                    sMigracaoStampLin = dr["StampLin"].ToString();
                }
                sXML += "</doc>";
                sXML += "</AddDocSTKT>";

                // An empty return means success, with the created document's identifiers in the
                // out values.
                strval = InvokeService(RequestTransf, dtDateTime.ToString("yyyyMMddHHmmss"), sXML, out sCodTipoDoc, out sSeccao, out sNumDoc);
                if (strval == "")
                {
                    pNumeradores(cAppUtils.sTipoDoc, cAppUtils.sSeccao, true, iNumDoc, out iNumDoc, out sMsg);
                    strval = sCodTipoDoc + " " + sSeccao + "/" + sNumDoc;
                    string sqlwhere = "";
                    if (strval.Trim() != "/")
                    {
                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE StampBO IN(" + KappsUtils.cAppUtils.sInternalStamp + ") and Integrada = 'S' and StampDocGer = ''";
                        else
                            sqlwhere = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(strval) + "' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "'";
                        cDatabase.ERP_RunQryNoResult(sqlwhere, out sMsg);

                        pAtualizaLinha(false, true, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out sMsg);
                    }
                }
                else
                {
                    throw new Exception(strval);
                }
                if (sMsg != "")
                    throw new Exception("Erro processamento das linhas nas Transferencias de Stock: " + sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                strval = "";
                pAtualizaLinha(true, false, sMigracaoStampBo, sMigracaoStampBi, sMigracaoStampLin, strval, out strerro);
            }
            return sMsg == "";
        }
        #endregion
        #region "SOAP"
        /// <summary>
        /// Wraps a body built by one of the document methods in a SOAP envelope with endpoint and
        /// credential headers, saves copies of the request and response under the terminal's ToPC
        /// folder, posts the envelope and reads the outcome. Returns an empty string on success,
        /// with the created document's type code, section and number in the out values; otherwise
        /// it returns an error text. GetParameters must have run first for the same request kind,
        /// because the URL, SOAP action and credentials come from the static fields.
        /// </summary>
        private static string InvokeService(int iTypeRequest, string sDataDocumento, string sXMLType, out string sCodTipoDoc, out string sSeccao, out string sNumDoc)
        {
            string sMsgErro = "";
            string sMsgErroRet = "";
            KappsUtils.cAppUtils.AddLog("xml", "type Request" + iTypeRequest.ToString(), 6, out sMsgErroRet, true);
            KappsUtils.cAppUtils.AddLog("xml", sXMLType, 6, out sMsgErroRet, true);
            sCodTipoDoc = "";
            sSeccao = "";
            sNumDoc = "";
            // sMsgErro is preset before each stage. Whatever it holds at return time is the error
            // reported, unless a later step replaced it.
            sMsgErro = "Erro a preparar web request (1)";
            // The request is created here for the kind's URL and SOAPAction. Its method and
            // content type are replaced further down before sending.
            HttpWebRequest request = CreateSOAPWebRequest(iTypeRequest);
            KappsUtils.cAppUtils.AddLog("xml", "CreateSOAPWebRequest", 6, out sMsgErroRet, true);
            XmlDocument SOAPReqBody = new XmlDocument();
            string sSoapEnvelope = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
            sSoapEnvelope += "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">";
            sSoapEnvelope += "<soap:Header> ";

            // Picks the header namespace: the Inventario namespace for inventories and the
            // Documento namespace for the other kinds. Stock entries and transfers also carry an
            // empty MyAttribute.
            switch (iTypeRequest)
            {
                case RequestVendas:
                    sSoapEnvelope += "<SendysERPEndpointHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                    break;
                case RequestCompras:
                    sSoapEnvelope += "<SendysERPEndpointHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                    break;
                case RequestInv:
                    sSoapEnvelope += "<SendysERPEndpointHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Inventario\">";
                    break;
                case RequestEntStock:
                    sSoapEnvelope += "<SendysERPEndpointHeader MyAttribute=\"\" xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                    break;
                case RequestTransf:
                    sSoapEnvelope += "<SendysERPEndpointHeader MyAttribute=\"\" xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                    break;
            }

            sSoapEnvelope += "<Server>" + gerServer + "</Server>";
            sSoapEnvelope += "<Database>" + gerDatabase + "</Database>";
            sSoapEnvelope += "</SendysERPEndpointHeader>";
            // This condition holds for all five request kinds, so every valid kind gets the
            // credentials header.
            if (iTypeRequest == RequestVendas || iTypeRequest == RequestCompras || iTypeRequest == RequestInv || iTypeRequest == RequestEntStock || iTypeRequest == RequestTransf)
            {

                switch (iTypeRequest)
                {
                    case RequestVendas:
                        sSoapEnvelope += "<SendysERPUserCredentialsHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                        break;
                    case RequestCompras:
                        sSoapEnvelope += "<SendysERPUserCredentialsHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                        break;
                    case RequestInv:
                        sSoapEnvelope += "<SendysERPUserCredentialsHeader xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Inventario\">";
                        break;
                    case RequestEntStock:
                        sSoapEnvelope += "<SendysERPUserCredentialsHeader MyAttribute=\"\" xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                        break;
                    case RequestTransf:
                        sSoapEnvelope += "<SendysERPUserCredentialsHeader MyAttribute=\"\" xmlns=\"http://www.sendys.pt/Sendys.GC.WebServices/Documento\">";
                        break;
                }

                sSoapEnvelope += "<Username>" + gerUsername + "</Username>";
                sSoapEnvelope += "<Password>" + gerPassword + "</Password>";
                sSoapEnvelope += "<CodFirma>" + gerCodFirma + "</CodFirma>";
                sSoapEnvelope += "<FirmaPassword />";
                // The processing date is the document date handed in by the caller: today for most
                // kinds and the header's DocDate for inventories.
                sSoapEnvelope += "<DataProcessamento>" + cConversions.sysMSSDateTimeFormated(sDataDocumento, 3) + "</DataProcessamento>";
                sSoapEnvelope += "</SendysERPUserCredentialsHeader>";
            }
            sSoapEnvelope += "</soap:Header>";
            sSoapEnvelope += "<soap:Body>";
            sSoapEnvelope += sXMLType;
            sSoapEnvelope += "</soap:Body>";
            sSoapEnvelope += "</soap:Envelope>";
            // Escapes ampersands in the assembled text so that LoadXml accepts them.
            sSoapEnvelope = sSoapEnvelope.Replace("&", "&amp;");

            // LoadXml throws on malformed XML. This call sits outside any try here, so the
            // exception reaches the document method's catch block, which reports it and rolls
            // back.
            SOAPReqBody.LoadXml(sSoapEnvelope);
            // Passwords are blanked only in the XmlDocument that is saved to disk. The bytes sent
            // are taken from sSoapEnvelope and still carry them.
            foreach (XmlNode passwordNode in SOAPReqBody.GetElementsByTagName("Password"))
                passwordNode.InnerText = "";

            try
            {
                // Creates the TR<terminal>\ToPC folder next to the running assembly when it is
                // absent. A failure here returns the exception message before anything is sent.
                if (!Directory.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString()))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString());
                }
                if (!Directory.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString() + "\\ToPC"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString() + "\\ToPC");
                }
            }
            catch (Exception ex)
            {
                sMsgErro = ex.Message;
                return sMsgErro;
            }
            sMsgErro = "Erro a guardar web request (2)";
            // The same timestamp names both the request and the response file, so the two can be
            // paired.
            string sTimeStamp = GetTimestamp(DateTime.Now);
            string s1File = "Request_" + sTimeStamp + ".xml";
            string s1Filepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString() + "\\ToPC\\" + s1File;

            KappsUtils.cAppUtils.AddLog("xml", "type Request" + iTypeRequest.ToString(), 6, out sMsgErroRet, true);
            KappsUtils.cAppUtils.AddLog("xml", "1", 6, out sMsgErroRet, true);
            // Save sits outside any try, so a write failure propagates to the calling document
            // method.
            SOAPReqBody.Save(s1Filepath);
            KappsUtils.cAppUtils.AddLog("xml", "2", 6, out sMsgErroRet, true);
            // The body is sent as UTF-8 bytes and ContentLength is set to their count. The count
            // must match exactly because chunking and write buffering are both turned off.
            byte[] byteArray = Encoding.UTF8.GetBytes(sSoapEnvelope);

            request.AllowAutoRedirect = false;
            request.AllowWriteStreamBuffering = false;
            request.ContentType = "text/xml;charset=UTF-8";
            request.KeepAlive = false;
            // POST and a text/xml UTF-8 content type replace the GET method and content type set
            // in CreateSOAPWebRequest.
            request.Method = "POST";
            request.Pipelined = false;
            request.PreAuthenticate = false;
            request.SendChunked = false;
            // The timeout is 100000 ms, that is 100 seconds, for getting the request stream and
            // the response.
            request.Timeout = 100000;
            request.CookieContainer = new CookieContainer();
            request.UseDefaultCredentials = false;
            request.ContentLength = byteArray.Length;
            try
            {
                KappsUtils.cAppUtils.AddLog("xml", "3", 6, out sMsgErroRet, true);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Close();
                }
                KappsUtils.cAppUtils.AddLog("xml", "4", 6, out sMsgErroRet, true);
                // GetResponse throws a WebException for HTTP error statuses, so those responses
                // end in the outer catch below and are never parsed.
                using (WebResponse response = request.GetResponse())
                {
                    KappsUtils.cAppUtils.AddLog("xml", "Resposta1", 6, out sMsgErroRet, true);
                    using (StreamReader rd = new StreamReader(response.GetResponseStream()))
                    {
                        string result = rd.ReadToEnd();
                        //GRAVAINFOLOG
                        XmlDocument reqResult = new XmlDocument();
                        // With no resolver set, external entities and DTD references in the
                        // response are not fetched. Whitespace is preserved so the saved response
                        // matches what was received.
                        reqResult.XmlResolver = null;
                        reqResult.PreserveWhitespace = true;
                        reqResult.LoadXml(result);
                        KappsUtils.cAppUtils.AddLog("xml", "Resposta2 " + result, 6, out sMsgErroRet, true);
                        string s2File = "Response_" + sTimeStamp + ".xml";
                        s1Filepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\TR" + KappsUtils.cAppUtils.sTerminalID.ToString() + "\\ToPC\\" + s2File;
                        //FIM
                        reqResult.Save(s1Filepath);
                        try
                        {
                            // Success counts as true when any child of any Success element reads
                            // TRUE in any letter case.
                            string bMvsOk = "0";
                            foreach (XmlNode successtag in reqResult.GetElementsByTagName("Success"))
                            {
                                foreach (XmlNode childrenNode in successtag.ChildNodes)
                                {
                                    if (childrenNode.InnerText.ToUpper() == "TRUE")
                                        bMvsOk = "1";
                                }
                            }
                            // On failure, the children of every Text element are joined with line
                            // breaks and thrown, so they become the returned message. When there
                            // is no Text, nothing is thrown and the preset message stays.
                            if (bMvsOk == "0")
                            {
                                string sMessage = "";
                                foreach (XmlNode nodes in reqResult.GetElementsByTagName("Text"))
                                {
                                    foreach (XmlNode childrenNode in nodes.ChildNodes)
                                    {
                                        if (sMessage != "")
                                            sMessage += Environment.NewLine;
                                        sMessage += childrenNode.InnerText;
                                    }
                                }
                                if (sMessage != "")
                                {
                                    KappsUtils.cAppUtils.AddLog("xml", "Resposta Erros " + sMessage, 6, out sMsgErroRet, true);
                                    throw new Exception(sMessage);
                                }
                            }
                            // Each loop keeps the last matching element's child value, so a
                            // response with several CodDocTipo, CodSeccao or NumDoc elements
                            // reports the last one. The document methods combine these values into
                            // the StampDocGer reference.
                            if (bMvsOk == "1")
                            {

                                foreach (XmlNode nodes in reqResult.GetElementsByTagName("CodDocTipo"))
                                {
                                    foreach (XmlNode childrenNode in nodes.ChildNodes)
                                    {
                                        sCodTipoDoc = childrenNode.Value;
                                    }
                                }
                                foreach (XmlNode nodes in reqResult.GetElementsByTagName("CodSeccao"))
                                {
                                    foreach (XmlNode childrenNode in nodes.ChildNodes)
                                    {
                                        sSeccao = childrenNode.Value;
                                    }
                                }
                                foreach (XmlNode nodes in reqResult.GetElementsByTagName("NumDoc"))
                                {
                                    foreach (XmlNode childrenNode in nodes.ChildNodes)
                                    {
                                        sNumDoc = childrenNode.Value;
                                    }
                                }
                                // sMsgErro is cleared only here, after a successful response has
                                // been read.
                                sMsgErro = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while reading the result, including the thrown service
                            // messages, become the return value.
                            sMsgErro = ex.Message;
                            sMsgErroRet = ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Transport and HTTP failures, including error statuses raised by GetResponse, are
                // only logged. sMsgErro still holds "Erro a guardar web request (2)", and that is
                // what the caller reports.
                KappsUtils.cAppUtils.AddLog("xml", "99", 6, out sMsgErroRet, true);
                KappsUtils.cAppUtils.AddLog("xml", "Resposta " + ex.Message, 6, out sMsgErroRet, true);
            }
            return sMsgErro;
        }

        /// <summary>
        /// Creates the HTTP request for the request kind's URL and adds its SOAPAction header. A
        /// kind outside 1 to 5 leaves Req null, and the following assignment throws. InvokeService
        /// later replaces the method and content type set here.
        /// </summary>
        private static HttpWebRequest CreateSOAPWebRequest(int iTypeRequest)
        {
            HttpWebRequest Req = null;
            switch (iTypeRequest)
            {
                case RequestVendas:
                    Req = (HttpWebRequest)WebRequest.Create(VenWebRequest);
                    Req.Headers.Add("SOAPAction", VenSoap);
                    break;
                case RequestCompras:
                    Req = (HttpWebRequest)WebRequest.Create(CompWebRequest);
                    Req.Headers.Add("SOAPAction", CompSoap);
                    break;
                case RequestInv:
                    Req = (HttpWebRequest)WebRequest.Create(InvWebRequest);
                    Req.Headers.Add("SOAPAction", InvSoap);
                    break;
                case RequestEntStock:
                    Req = (HttpWebRequest)WebRequest.Create(EntStockWebRequest);
                    Req.Headers.Add("SOAPAction", EntStockSoap);
                    break;
                case RequestTransf:
                    Req = (HttpWebRequest)WebRequest.Create(TransfWebRequest);
                    Req.Headers.Add("SOAPAction", TransfSoap);
                    break;
            }
            Req.ContentType = "text/xml; charset=utf-8";
            Req.Method = "GET";
            return Req;
        }

        /// <summary>
        /// Copies server, database, ERP user, password and company code from cAppUtils into the
        /// static fields. It then loads the URL and SOAP action for the requested kind only; the
        /// fields of other kinds keep whatever an earlier call stored.
        /// </summary>
        private static void GetParameters(int iTypeRequest)
        {
            gerServer = KappsUtils.cAppUtils.SERVIDOR;
            gerDatabase = KappsUtils.cAppUtils.BD;
            gerUsername = KappsUtils.cAppUtils.UTILIZADOR_ERP;
            gerPassword = KappsUtils.cAppUtils.PASSWORD_ERP;
            gerCodFirma = KappsUtils.cAppUtils.CODIGO_EMPRESA;
            gerPasswordFirma = KappsUtils.cAppUtils.PASSWORD_ERP;
            switch (iTypeRequest)
            {
                case RequestVendas:
                    VenWebRequest = KappsUtils.cAppUtils.WebRequestVendas;
                    VenSoap = KappsUtils.cAppUtils.SoapVendas;
                    break;
                case RequestCompras:
                    CompWebRequest = KappsUtils.cAppUtils.WebRequestCompras;
                    CompSoap = KappsUtils.cAppUtils.SoapCompras;
                    break;
                case RequestInv:
                    InvWebRequest = KappsUtils.cAppUtils.WebRequestInventario;
                    InvSoap = KappsUtils.cAppUtils.SoapInventario;
                    break;
                case RequestEntStock:
                    EntStockWebRequest = KappsUtils.cAppUtils.WebRequestEntradaStock;
                    EntStockSoap = KappsUtils.cAppUtils.SoapEntradaStock;
                    break;
                case RequestTransf:
                    TransfWebRequest = KappsUtils.cAppUtils.WebRequestTransferenciaStock;
                    TransfSoap = KappsUtils.cAppUtils.SoapTransferenciaStock;
                    break;
            }
        }

        /// <summary>
        /// Formats the date and time down to the ten-thousandth of a second: 14 digits of date and
        /// time followed by 4 fractional digits, 18 in total. InvokeService uses the result to give
        /// each request and response file its own name.
        /// </summary>
        private static string GetTimestamp(DateTime data)
        {
            return data.ToString("yyyyMMddHHmmssffff");
        }
        #endregion
        #region "ATUALIZA LINHA ORIGINAL"
        /// <summary>
        /// Overload that passes bnew as false. Stock entries and transfers use it, and so do the
        /// commit and rollback calls of the sales and purchase paths.
        /// </summary>
        private static void pAtualizaLinha(bool bRollback, bool bCommit, string sChave, string StampBi, string StampLin, string StampDocGer, out string sMSG)
        {
            pAtualizaLinha(bRollback, bCommit, sChave, StampBi, StampLin, StampDocGer, false, out sMSG);
        }

        /// <summary>
        /// Runs one UPDATE on u_KApps_DossierLin chosen by the flags: bCommit is checked first,
        /// then bRollback, and otherwise a per-line mark is made. DCO mode keys by StampBo and
        /// other modes by the current internal document stamp. The rollback and the mark leave
        /// lines in status X alone. The update's error comes back in sMSG.
        /// </summary>
        private static void pAtualizaLinha(bool bRollback, bool bCommit, string sChave, string StampBi, string StampLin, string StampDocGer, bool bnew, out string sMSG)
        {
            string query = "", sTimeStamp, sTimeStampString;
            sMSG = "";
            DateTime dt = DateTime.Now;
            // Keeps the first 8 characters of the date stamp and the first 6 of the time. They are
            // stored in DataIntegracao and HoraIntegracao.
            sTimeStamp = cStrings.sysLeft(cConversions.sysDateToStringStamp(dt, false), 8);
            sTimeStampString = cStrings.sysLeft(cConversions.sysTimeToMSSTime(dt, false, false), 6);

            if (bCommit)
            {
                // The commit covers every line of the document still in status A, not only the
                // rows just processed. In DCO mode it covers every dossier listed in
                // sInternalStamp.
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                    query = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(StampDocGer) + "', Status = 'F', Integrada = 'S' WHERE StampBo IN(" + KappsUtils.cAppUtils.sInternalStamp + ") AND Status = 'A'";
                else
                    query = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + SqlText(StampDocGer) + "', Status = 'F', Integrada = 'S' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "' AND Status = 'A'";
            }
            else if (bRollback)
            {
                // In DCO mode the rollback touches only the dossier given by sChave, which is the
                // last one processed; in other modes it touches the whole internal document. Lines
                // go back to status A, not integrated, with no reference and no integration date
                // or time.
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                    query = "UPDATE u_KApps_DossierLin SET StampDocGer = '', Status = 'A', Integrada = 'N', DataIntegracao = '', HoraIntegracao = '' WHERE StampBo = '" + SqlText(sChave) + "' AND Status <> 'X'";
                else
                    query = "UPDATE u_KApps_DossierLin SET StampDocGer = '', Status = 'A', Integrada = 'N', DataIntegracao = '', HoraIntegracao = '' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "' AND Status <> 'X'";
            }
            else
            {
                // Marks the line matching the given stamps as integrated with the current date and
                // time. StampDocGer is not used in this branch.
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                {
                    if (!bnew)
                        query = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sTimeStamp + "', HoraIntegracao = '" + sTimeStampString + "' WHERE StampBo = '" + SqlText(sChave) + "' AND StampBI = '" + SqlText(StampBi) + "' AND StampLin = '" + SqlText(StampLin) + "' AND Status <> 'X'";
                    else
                        query = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sTimeStamp + "', HoraIntegracao = '" + sTimeStampString + "' WHERE StampBo = '" + SqlText(sChave) + "' AND StampBI = '" + SqlText(StampBi) + "' AND StampLin = '" + SqlText(StampLin) + "' AND Status <> 'X'";
                }
                else
                    query = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sTimeStamp + "', HoraIntegracao = '" + sTimeStampString + "' WHERE InternalStampDoc = '" + SqlText(KappsUtils.cAppUtils.sInternalStamp) + "' AND StampBI = '" + SqlText(StampBi) + "' AND StampLin = '" + SqlText(StampLin) + "' AND Status <> 'X'";
            }

            cDatabase.ERP_RunQryNoResult(query, out sMSG);
        }
        #endregion
        #region "NUMERADORES"
        /// <summary>
        /// Keeps a counter per type and section in u_KApps_TU1, in the row whose TU1KU3 is 'NUM'.
        /// With bUpdate false it returns the stored value plus one, or 1 when no row exists. With
        /// bUpdate true it writes iNumeroUpdate, inserting the row the first time, and leaves
        /// iNumero at 0. Callers read the number first, send the document, and write the same
        /// number back only after success.
        /// </summary>
        private static void pNumeradores(string sTipoDoc, string sSeccao, bool bUpdate, int iNumeroUpdate, out int iNumero, out string sMsg)
        {
            sMsg = "";
            iNumero = 0;

            try
            {
                string query = "";
                if (bUpdate)
                {
                    query = "SELECT TU1F01 FROM u_KApps_TU1 WHERE TU1KU1 = '" + SqlText(sTipoDoc) + "' AND TU1KU2 = '" + SqlText(sSeccao) + "' AND TU1KU3 = 'NUM'";
                    DataTable dtupdnum = cDatabase.ERP_RunQryWithResult(query, out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);

                    // With no existing row the counter is inserted; otherwise it is overwritten.
                    // The value is stored as text.
                    if (dtupdnum == null || dtupdnum.Rows.Count <= 0)
                        query = "INSERT INTO u_KApps_TU1(TU1F01,TU1KU1,TU1KU2,TU1KU3) VALUES('" + iNumeroUpdate.ToString() + "','" + SqlText(sTipoDoc) + "','" + SqlText(sSeccao) + "','NUM')";
                    else
                        query = "UPDATE u_KApps_TU1 SET TU1F01 = '" + iNumeroUpdate.ToString() + "' WHERE TU1KU1 = '" + SqlText(sTipoDoc) + "' AND TU1KU2 = '" + SqlText(sSeccao) + "' AND TU1KU3 = 'NUM'";
                    cDatabase.ERP_RunQryNoResult(query, out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);
                }
                else
                {
                    // NULL, '0' and '' all read as 0, so the next number is 1. For example, a
                    // stored '41' gives 42. A non-numeric stored value makes Int32.Parse throw,
                    // and the error comes back in sMsg with iNumero left at 0.
                    query = "SELECT CASE WHEN ISNULL(TU1F01, '0') = '0' THEN '0' WHEN ISNULL(TU1F01, '0') = '' THEN '0' ELSE TU1F01 END  FROM u_KApps_TU1 WHERE TU1KU1 = '" + SqlText(sTipoDoc) + "' AND TU1KU2 = '" + SqlText(sSeccao) + "' AND TU1KU3 = 'NUM'";
                    DataTable dtnum = cDatabase.ERP_RunQryWithResult(query, out sMsg);
                    if (sMsg != "")
                        throw new Exception(sMsg);
                    if (dtnum == null || dtnum.Rows.Count == 0)
                        iNumero = 1;
                    else
                        iNumero = Int32.Parse(dtnum.Rows[0][0].ToString()) + 1;
                }
            }
            catch (Exception ex)
            {
                // An exception with an empty message gets a fixed fallback text, so callers that
                // test sMsg for emptiness still see the failure.
                if (ex.Message == "")
                    sMsg = "Erro desconhecido a calcular o novo númerador";
                else
                    sMsg = ex.Message;
            }
        }
        #endregion
        #region "SQL"
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; for example, x'y
        /// becomes x''y. A null value gives an empty string.
        /// </summary>
        private static string SqlText(string sValue)
        {
            if (sValue == null)
                return "";
            return sValue.Replace("'", "''");
        }
        #endregion
    }
}
