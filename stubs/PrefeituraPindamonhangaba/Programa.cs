// Substituto (stub) do web service NFS-e da Prefeitura de Pindamonhangaba (Embras, ABRASF 2.02), para o exemplo e os testes.
// Nao e o servico real: foi escrito a partir do proxy_embras_pindamonhangaba e de como o plug-in le as respostas.
// Uso: mono PrefeituraPindamonhangaba.exe [porta]   (escuta em http://localhost:porta/, 8089 quando nao informada)
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace prefeitura_pindamonhangaba
{
    public static class Programa
    {
        public static void Main(string[] args)
        {
            string porta = args.Length > 0 ? args[0] : "8089";
            HttpListener ouvinte = Inicia(porta);
            Console.WriteLine("Web service substituto de Pindamonhangaba em http://localhost:" + porta + "/");
            Atende(ouvinte);
        }

        public static HttpListener Inicia(string porta)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
            ouvinte.Start();
            return ouvinte;
        }

        //----------------------- Le o envelope SOAP, responde o outputXML da operacao (um pedido por vez)
        public static void Atende(HttpListener ouvinte)
        {
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                string envelope;
                try
                {
                    XmlDocument soap = new XmlDocument();
                    soap.Load(contexto.Request.InputStream);
                    XmlElement pedido = (XmlElement)soap.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                    string operacao = pedido.LocalName.Replace("Request", "");
                    XmlDocument dados = new XmlDocument();
                    dados.LoadXml(pedido["nfseDadosMsg"].InnerText);
                    envelope = "<ns:" + operacao + "Response xmlns:ns=\"http://nfse.abrasf.org.br\"><outputXML>"
                        + SecurityElement.Escape(Servico.Responde(operacao, dados)) + "</outputXML></ns:" + operacao + "Response>";
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    envelope = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                }
                byte[] resposta = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + envelope + "</soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
        }
    }
}
