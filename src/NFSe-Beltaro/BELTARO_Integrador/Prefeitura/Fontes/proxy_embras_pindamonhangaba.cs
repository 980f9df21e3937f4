// Cliente do web service NFS-e ABRASF 2.02 de Pindamonhangaba (Embras), na forma da referencia web do wsdl.exe.
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace proxy_embras_pindamonhangaba
{
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = "http://nfse.abrasf.org.br")]
    public partial class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The call is SOAP document/literal in wrapped style. The request body is one
        /// RecepcionarLoteRpsSincronoRequest element in the abrasf.org.br namespace, and its
        /// children nfseCabecMsg and nfseDadosMsg are unqualified, so they carry no namespace. The
        /// header XML and the data XML travel as escaped text inside those children, not as nested
        /// elements. The response's outputXML child becomes the returned string.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/RecepcionarLoteRpsSincrono", RequestElementName = "RecepcionarLoteRpsSincronoRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "RecepcionarLoteRpsSincronoResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRpsSincrono([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // Invoke matches the name to this method's SoapDocumentMethod attribute, and the array
            // gives the arguments in parameter order. A SOAP fault from the service comes back as
            // a SoapException and an HTTP failure as a WebException; neither is returned as a
            // value.
            object[] results = this.Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg });
            // The response has a single out value, outputXML, so it sits at index 0. It is the
            // prefeitura's reply XML as plain text, and the caller still has to parse it.
            return ((string)(results[0]));
        }

        /// <summary>
        /// The envelope has the same shape as the synchronous lot call; only the SOAPAction and the
        /// request and response wrapper names change.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // This sends the header and data strings unchanged and gets the consultation reply
            // back as text in results[0].
            object[] results = this.Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// This follows the same wrapped pattern, with the range query carried in nfseDadosMsg.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorFaixa", RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorFaixa([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // The reply is text that the caller has to deserialize itself.
            object[] results = this.Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }

        /// <summary>
        /// The cancellation request, with its signature if it has one, travels inside nfseDadosMsg
        /// as a string.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br", ResponseElementName = "CancelarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseCabecMsg, [XmlElement(Form = XmlSchemaForm.Unqualified)] string nfseDadosMsg)
        {
            // Index 0 holds outputXML, the cancellation reply, returned unparsed.
            object[] results = this.Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg });
            return ((string)(results[0]));
        }
    }
}
