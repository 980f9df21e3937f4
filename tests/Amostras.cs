/*
 * Test helpers. One test certificate, read from teste.pfx beside the test assembly, is shared by
 * all tests. Sample requests load from the xml folder through exemplo.Programa.LeEnvio, message
 * objects go through XmlSerializer and back into an XmlDocument, and replies are read by tag name
 * in any namespace. The assembly attribute makes xUnit run the test collections one after another.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace testes
{
    //----------------------- Pedidos de exemplo do integrador, certificado de teste e leitura das respostas
    internal static class Amostras
    {
        public static readonly X509Certificate2 Certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "1234");

        public static T Le<T>(string operacao)
        {
            return exemplo.Programa.LeEnvio<T>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml", operacao + ".xml"));
        }

        public static XmlDocument Serializa(object mensagem)
        {
            StringWriter texto = new StringWriter();
            new XmlSerializer(mensagem.GetType()).Serialize(texto, mensagem);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(texto.ToString());
            return xml;
        }

        //----------------------- Texto do primeiro elemento com a tag (null quando nao ha)
        public static string Texto(string xml, string tag)
        {
            // The "*" namespace matches any namespace, so a tag is found with or without the
            // ABRASF namespace. When a tag repeats, the first in document order wins.
            XmlNodeList nos = Documento(xml).GetElementsByTagName(tag, "*");
            return nos.Count > 0 ? nos[0].InnerText : null;
        }

        public static string Raiz(string xml)
        {
            return Documento(xml).DocumentElement.LocalName;
        }

        public static XmlDocument Documento(string xml)
        {
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(xml);
            return documento;
        }
    }
}
