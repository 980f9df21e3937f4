using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        //----------------------- Assinatura XMLDSig envelopada (RSA-SHA1) de cada elemento com a tag, referenciado pelo seu Id.
        //----------------------- A Signature vai para o elemento tagAssinatura de mesma ordem ou, se null, para o pai do elemento assinado.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagAssinatura, ref XmlDocument xml)
        {
            XmlNodeList elementos = xml.GetElementsByTagName(tag);
            for (int i = 0; i < elementos.Count; i++)
            {
                XmlElement elemento = (XmlElement)elementos[i];
                SignedXml assinatura = new SignedXml(xml);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);

                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();

                XmlNode destino = tagAssinatura == null ? elemento.ParentNode : xml.GetElementsByTagName(tagAssinatura)[i];
                destino.AppendChild(xml.ImportNode(assinatura.GetXml(), true));
            }
        }
    }
}
