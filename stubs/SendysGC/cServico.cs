// Substituto simples do serviço web SOAP do ERP Sendys GC (não disponível): recusa os documentos sem linhas, as linhas
// sem CodProd ou com Quantidade não superior a 0, numera os outros por operação, tipo e secção, e escreve o que recebe.
// Uso: dotnet run --project stubs/SendysGC -- http://localhost:8099/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SendysGC
{
    public static class cServico
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly Dictionary<string, int> Numeradores = new Dictionary<string, int>();

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: SendysGC <prefixo, ex. http://localhost:8099/>");
                return;
            }
            Iniciar(args[0]);
            Console.WriteLine("Sendys GC (substituto) à escuta em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Iniciar(string sPrefixo)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(sPrefixo);
            listener.Start();
            new Thread(() => pAtende(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void pAtende(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string sPedido;
                using (StreamReader rd = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    sPedido = rd.ReadToEnd();
                byte[] byteArray = Encoding.UTF8.GetBytes(pResposta(sPedido));
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = byteArray.Length;
                ctx.Response.OutputStream.Write(byteArray, 0, byteArray.Length);
                ctx.Response.Close();
            }
        }

        private static string pResposta(string sPedido)
        {
            string sOperacao = "Pedido", sNs = "", sResultado = "";
            List<string> lProblemas = new List<string>();
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(sPedido);
                XmlNode operacao = xml.GetElementsByTagName("Body", SoapNs)[0].SelectSingleNode("*");
                sOperacao = operacao.LocalName;
                sNs = operacao.NamespaceURI;
                XmlNode doc = operacao.SelectSingleNode("*");
                string sTipo = Valor(doc, "CodDocTipo"), sSeccao = Valor(doc, "CodSeccao");

                StringBuilder sbLinhas = new StringBuilder();
                int iLinhas = 0;
                foreach (XmlNode linha in doc.ChildNodes)
                {
                    if (linha.LocalName != "Linhas")
                        continue;
                    iLinhas++;
                    double dblQuantidade;
                    if (Valor(linha, "CodProd") == "")
                        lProblemas.Add("Linha " + iLinhas + ": sem CodProd.");
                    if (!double.TryParse(Valor(linha, "Quantidade"), NumberStyles.Float, CultureInfo.InvariantCulture, out dblQuantidade) || dblQuantidade <= 0)
                        lProblemas.Add("Linha " + iLinhas + ": a Quantidade tem de ser superior a 0.");
                    sbLinhas.AppendLine("  " + Valor(linha, "CodProd") + " | arm. " + Valor(linha, "CodArm") + " | lote " + Valor(linha, "CodLote") + " | qtd. " + Valor(linha, "Quantidade") + " | preço " + Valor(linha, "Preco") + " | validade " + Valor(linha, "DataValidade") + (linha["DocOrigem", sNs] != null ? " | DocOrigem" : ""));
                }
                if (iLinhas == 0)
                    lProblemas.Add("Documento sem linhas.");

                XmlNodeList entidade = xml.GetElementsByTagName("CodEntidade", sNs);
                Console.Write(sOperacao + " " + sTipo + " " + sSeccao + ": ");
                if (lProblemas.Count == 0)
                {
                    int iNumDoc;
                    string sChave = sOperacao + "|" + sTipo + "|" + sSeccao;
                    lock (Numeradores)
                    {
                        Numeradores.TryGetValue(sChave, out iNumDoc);
                        Numeradores[sChave] = ++iNumDoc;
                    }
                    Console.WriteLine("n.º " + iNumDoc);
                    sResultado = "<Success>true</Success><CodDocTipo>" + SecurityElement.Escape(sTipo) + "</CodDocTipo><CodSeccao>" + SecurityElement.Escape(sSeccao) + "</CodSeccao><NumDoc>" + iNumDoc + "</NumDoc>";
                }
                else
                    Console.WriteLine("recusado: " + string.Join(" ", lProblemas));
                Console.Write("  entidade " + (entidade.Count > 0 ? entidade[0].InnerText : "") + Environment.NewLine + sbLinhas);
            }
            catch (Exception ex)
            {
                lProblemas.Add(ex.Message);
                Console.WriteLine("Pedido inválido: " + ex.Message);
            }
            if (lProblemas.Count > 0)
            {
                sResultado = "<Success>false</Success><Messages>";
                foreach (string sProblema in lProblemas)
                    sResultado += "<Text>" + SecurityElement.Escape(sProblema) + "</Text>";
                sResultado += "</Messages>";
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body><" + sOperacao + "Response xmlns=\"" + sNs + "\"><"
                + sOperacao + "Result>" + sResultado + "</" + sOperacao + "Result></" + sOperacao + "Response></soap:Body></soap:Envelope>";
        }

        private static string Valor(XmlNode no, string sNome)
        {
            foreach (XmlNode filho in no.ChildNodes)
                if (filho.LocalName == sNome)
                    return filho.InnerText;
            return "";
        }
    }
}
