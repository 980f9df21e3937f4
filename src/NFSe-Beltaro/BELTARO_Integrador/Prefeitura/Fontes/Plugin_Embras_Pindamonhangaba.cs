/*
 * Adapts the integrator's generic NFS-e requests to the municipal web service used by this plugin,
 * and converts that service's replies back. Each public Beltaro operation follows the same path. A
 * Converte method maps the integrator object into nfse_embras types, and XmlSerializer turns it
 * into text. The text is loaded into an XmlDocument, optionally signed, and validated against
 * nfse_embras_pindamonhangaba.xsd. The SOAP proxy is then called with the fixed header, and the
 * reply is either deserialized and mapped back or rebuilt as ABRASF-style XML by string assembly.
 * Lot queries are answered through an RPS query, using the Serie.Numero protocol that the send
 * path builds. A static constructor installs a process-wide TLS server-certificate check.
 */
using nfsetipos;
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao and keeps no instance state: each operation creates its
    /// own serializers, documents and proxy, so calls do not share data apart from the static
    /// certificate callback.
    /// </summary>
    public class plugin_embras_pindamonhangaba : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value reported to the host by Versao; the VERSAO text below only appears in log lines.
        /// </summary>
        private const string VERSAONOVA = "3";
        private const string VERSAO = "v3 16/01/2023";
        /// <summary>
        /// Target namespace passed to every schema validation; it is also the default namespace
        /// written into each hand-built reply.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// SOAP header text sent as the first argument of every web service call. Its versaoDados
        /// of 2.02 matches the versao that both lot conversions write into LoteRps.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
        
        /// <summary>
        /// Runs once per AppDomain before the class is first used. ServicePointManager is global,
        /// so the callback it installs decides the server certificate check for every
        /// ServicePointManager-based HTTPS request in the process, not only for this plugin's
        /// calls.
        /// </summary>
        static plugin_embras_pindamonhangaba()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
        }

        /// <summary>
        /// Reports the plugin interface version through the ref parameter; the host reads it back
        /// after the call.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both endpoint addresses. The operations below do not read these values; each one
        /// uses whatever address arrives in its url argument.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://siapegov.pindamonhangaba.sp.gov.br/pmpinda/issonline/ws/?wsdl";
            homologacao = "https://siapegov.pindamonhangaba.sp.gov.br/pmpinda_homologacao/issonline/ws/?wsdl";
        }

        /// <summary>
        /// Logs the certificate subject and accepts the server only when the TLS stack reported no
        /// policy error. For example, a name mismatch or an untrusted chain makes it return false,
        /// and the HTTPS request is then refused.
        /// </summary>
        private static Boolean ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot through the web service's synchronous reception and returns, through
        /// resposta, an EnviarLoteRpsResposta serialized as XML. Nothing here catches exceptions,
        /// so failures in conversion, signing, validation, the call or deserialization reach the
        /// caller.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // The log prefix names the operation and plugin build, so each log block can be traced
            // to its operation.
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroEnviarLoteRps " + VERSAO);

            //----------------------- Converte para ABRASF
            nfse_embras.EnviarLoteRpsSincronoEnvio envioEmbras = ConverteEnviarLoteRpsSincronoEnvio(envio);

            //----------------------- serializa para string
            Stream streamOut = new MemoryStream(512000);
            // The 512000 given to the MemoryStream above is only its starting capacity; the stream
            // grows if the lot is larger.
            System.Xml.Serialization.XmlSerializer serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.EnviarLoteRpsSincronoEnvio));
            // Serializing the nfse_embras object produces the XML text that is later signed,
            // validated and sent.
            serializerOut.Serialize(streamOut, envioEmbras);
            // Rewinding is required: after Serialize the position sits at the end, and Read would
            // copy nothing.
            streamOut.Seek(0, SeekOrigin.Begin);
            Byte[] dados = new Byte[streamOut.Length];
            // A single Read on a MemoryStream returns every remaining byte, so one call fills the
            // whole buffer.
            streamOut.Read(dados, 0, (int)streamOut.Length);
            // Decodes the serialized bytes as UTF-8 to get the request text.
            string xml = System.Text.Encoding.UTF8.GetString(dados);
            // Logs the request before signing, so the log shows both the unsigned and the signed
            // form.
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            //----------------------- Carrega xml em XmlDocument
            System.Xml.XmlDocument oxml = new System.Xml.XmlDocument();
            // The signer and the validator both work on the DOM, and the text to send is read back
            // from it afterwards.
            oxml.LoadXml(xml);

            //----------------------- Assina
            if (certificado != null)
            {
                // Certificate version and expiry are logged only when a certificate is present,
                // which helps diagnose signature rejections.
                nfsecomum.Log.WriteLine("certificado versao: " + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // The RPS declarations are signed before the enclosing LoteRps, so anything the
                // first signing adds is already in the lot when its own signature is computed. The
                // Id values come from the conversion: the request's LoteRps.Id, and rps1, rps2 and
                // so on for the declarations.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref oxml);
                // Order matters: signing LoteRps first would leave the lot signature computed
                // before the RPS signatures existed.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref oxml);
            }
            // Taken from the DOM in both cases, so an unsigned request is sent in its reloaded
            // form.
            xml = oxml.OuterXml;
            // Logs the exact text that will be validated and sent.
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

            //----------------------- Valida xml do envio
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras_pindamonhangaba.xsd", oxml);

            //----------------------- chama o WS
            string respostaWS;
            // A fresh proxy is created per call, and its Url is replaced by the address the caller
            // supplied.
            proxy_embras_pindamonhangaba.NfseWSService wsProxy = new proxy_embras_pindamonhangaba.NfseWSService();
            wsProxy.Url = url;
            // The client certificate is attached only when the address starts with lowercase
            // https. StartsWith without a StringComparison is case-sensitive, so "HTTPS" would not
            // match.
            if (url.StartsWith("https"))
            {
                // Adds the certificate that was also used to sign the request.
                wsProxy.ClientCertificates.Add(certificado);
            }

            // The signed lot travels as a string argument next to the header, so the text sent is
            // exactly the signed OuterXml.
            respostaWS = wsProxy.RecepcionarLoteRpsSincrono(CABECALHO, xml);
            // Logs the raw reply before any conversion, so parse failures can be diagnosed from
            // the log.
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respostaWS);

            //----------------------- Deserializa
            streamOut = new MemoryStream(512000);
            // Re-encodes the reply string as UTF-8 bytes so XmlSerializer can read it from a
            // stream.
            dados = System.Text.Encoding.UTF8.GetBytes(respostaWS);
            streamOut.Write(dados, 0, dados.Length);
            // Rewinds the stream after Write; otherwise Deserialize would start at the end.
            streamOut.Seek(0, SeekOrigin.Begin);
            System.Xml.Serialization.XmlSerializer serializerIn = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.EnviarLoteRpsSincronoResposta));
            // XmlSerializer throws InvalidOperationException if the reply's root element does not
            // match EnviarLoteRpsSincronoResposta, and that exception propagates from this method.
            nfse_embras.EnviarLoteRpsSincronoResposta recebido = (nfse_embras.EnviarLoteRpsSincronoResposta)serializerIn.Deserialize(streamOut);

            //----------------------- Converte para retorno integrador
            EnviarLoteRpsResposta respAbrasf = ConverteEnviarLoteRpsSincronoResposta(recebido, envio);

            //----------------------- Serializa para string
            streamOut = new MemoryStream(512000);
            // The mapped reply is serialized with the integrator's own type, and that text is what
            // the caller receives.
            serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(EnviarLoteRpsResposta));
            serializerOut.Serialize(streamOut, respAbrasf);
            // Same rewind-then-read step as for the request.
            streamOut.Seek(0, SeekOrigin.Begin);
            dados = new Byte[streamOut.Length];
            streamOut.Read(dados, 0, (int)streamOut.Length);
            // The reply is decoded as UTF-8, just as the request was.
            resposta = System.Text.Encoding.UTF8.GetString(dados);
        }

        /// <summary>
        /// Not offered by this plugin: resposta receives the host's not-implemented message, and
        /// tentativas and intervalo are ignored. BeltaroEnviarLoteRps already uses the service's
        /// synchronous reception.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // Logged before returning, so calls to this operation remain visible in the log.
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroEnviarLoteRpsSincrono " + VERSAO);

            //----------------------- Operacao ainda nao implementada no integrador
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Answers a lot query without a lot-status call. The protocol is split back into series
        /// and RPS number, the RPS query is run, and its XML is rewritten by text replacement into
        /// a ConsultarLoteRpsResposta.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroConsultarLoteRps " + VERSAO);

            // The protocol is expected in the Serie.Numero form that
            // ConverteEnviarLoteRpsSincronoResposta returns after a successful send.
            var protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
            // For example, "A.57" gives the parts "A" and "57". A protocol with no dot makes
            // numero[1] throw IndexOutOfRangeException. With extra dots, only the first two parts
            // are used.
            var numero = protocolo.Split('.');

            BeltaroConsultarNfseRpsEnvio nfeEnvio = new BeltaroConsultarNfseRpsEnvio();
            nfeEnvio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
            nfeEnvio.ConsultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            nfeEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
            // The provider is always marked as Cnpj here, whatever choice the lot query carried;
            // only the document number itself is copied.
            nfeEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
            nfeEnvio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            nfeEnvio.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            nfeEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
            // The second part of the protocol is the RPS number and the first part is the series,
            // the reverse of their order in the text.
            nfeEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero[1];
            nfeEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = numero[0];
            // RPS type is fixed at 1 because the protocol does not carry a type.
            nfeEnvio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;

            // Reuses the full RPS query path, including schema validation and logging. resposta
            // comes back as XML text built by ConverteConsultarNfseRpsRespostaOrig.
            BeltaroConsultarNfseRps(nfeEnvio, url, certificado, ref resposta);

            // Replace changes every occurrence, so both the opening and closing root tags are
            // renamed.
            resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");

            // CodigoVerificacao appears only in the found-note form built by MontaCompNfse, which
            // is what separates a found note from a message list.
            if (resposta.Contains("CodigoVerificacao"))
            {
                // Adds Situacao 4 before the CompNfse block and wraps the block in ListaNfse. The
                // match depends on MontaCompNfse writing the tag exactly as <CompNfse>, with no
                // prefix or attributes.
                resposta = resposta.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                // Closes the ListaNfse element opened by the previous replacement.
                resposta = resposta.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
            }
            else
            {
                // Message replies get Situacao 3 in front of their list. The E99 fallback text
                // also contains this tag, so conversion failures end up here too.
                resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
            }
        }

        /// <summary>
        /// Queries one NFS-e by RPS identification. No signature is applied. The reply is not
        /// deserialized; it is rebuilt from its text by ConverteConsultarNfseRpsRespostaOrig, which
        /// catches its own exceptions and falls back to an E99 message list.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroConsultarNfseRps " + VERSAO);

            //----------------------- Converte para ABRASF
            nfse_embras.ConsultarNfseRpsEnvio envioEmbras = ConverteConsultarNfseRpsEnvio(envio);

            //----------------------- serializa para string
            Stream streamOut = new MemoryStream(512000);
            //exportando para enviar
            System.Xml.Serialization.XmlSerializer serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarNfseRpsEnvio));
            // Same serialize, rewind and read sequence as the lot send; the rewind before reading
            // is what makes the buffer non-empty.
            serializerOut.Serialize(streamOut, envioEmbras);
            streamOut.Seek(0, SeekOrigin.Begin);
            Byte[] dados = new Byte[streamOut.Length];
            streamOut.Read(dados, 0, (int)streamOut.Length);
            string xml = System.Text.Encoding.UTF8.GetString(dados);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            //----------------------- Carrega xml em XmlDocument
            System.Xml.XmlDocument oxml = new System.Xml.XmlDocument();
            // Loaded into a DOM only for schema validation; the text sent is the serialized string
            // itself.
            oxml.LoadXml(xml);

            //----------------------- Valida xml do envio
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras_pindamonhangaba.xsd", oxml);

            //----------------------- chama o WS
            string respostaWS;

            proxy_embras_pindamonhangaba.NfseWSService wsProxy = new proxy_embras_pindamonhangaba.NfseWSService();
            // The caller-supplied address replaces the proxy's address.
            wsProxy.Url = url;
            // The client certificate is attached for https addresses even though this request is
            // not signed.
            if (url.StartsWith("https"))
            {
                wsProxy.ClientCertificates.Add(certificado);
            }

            // Calls ConsultarNfsePorRps with the shared header and the unsigned query XML.
            respostaWS = wsProxy.ConsultarNfsePorRps(CABECALHO, xml);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respostaWS);


            // The original request is passed along so the provider CNPJ/CPF can select the
            // note-number formatting in MontaCompNfse.
            resposta = ConverteConsultarNfseRpsRespostaOrig(respostaWS, envio);
            // Logs the converted text, which is what resposta now holds.
            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Queries a range of NFS-e numbers. Unlike the RPS query, the reply is deserialized into
        /// nfse_embras types and mapped back, and any failure propagates to the caller.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroConsultarNfse " + VERSAO);

            //----------------------- Converte para ABRASF
            nfse_embras.ConsultarNfseFaixaEnvio envioEmbras = ConverteConsultarNfseEnvio(envio);

            //----------------------- serializa para string
            Stream streamOut = new MemoryStream(512000);
            //exportando para enviar
            System.Xml.Serialization.XmlSerializer serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarNfseFaixaEnvio));
            // Serializes the range request after its 15-character numbers have been shortened by
            // ConverteConsultarNfseEnvio.
            serializerOut.Serialize(streamOut, envioEmbras);
            streamOut.Seek(0, SeekOrigin.Begin);
            Byte[] dados = new Byte[streamOut.Length];
            streamOut.Read(dados, 0, (int)streamOut.Length);
            string xml = System.Text.Encoding.UTF8.GetString(dados);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            //----------------------- Carrega xml em XmlDocument
            System.Xml.XmlDocument oxml = new System.Xml.XmlDocument();
            // The DOM is used for schema validation; the query is not signed.
            oxml.LoadXml(xml);

            //----------------------- Valida xml do envio
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras_pindamonhangaba.xsd", oxml);

            //----------------------- chama o WS
            string respostaWS;
            proxy_embras_pindamonhangaba.NfseWSService wsProxy = new proxy_embras_pindamonhangaba.NfseWSService();
            // The caller's address replaces the proxy's address.
            wsProxy.Url = url;
            if (url.StartsWith("https"))
            {
                wsProxy.ClientCertificates.Add(certificado);
            }

            // Calls ConsultarNfsePorFaixa with the shared header and the query text.
            respostaWS = wsProxy.ConsultarNfsePorFaixa(CABECALHO, xml);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respostaWS);

            //----------------------- Deserializa
            streamOut = new MemoryStream(512000);
            // The reply string is turned back into UTF-8 bytes for XmlSerializer.
            dados = System.Text.Encoding.UTF8.GetBytes(respostaWS);
            streamOut.Write(dados, 0, dados.Length);
            streamOut.Seek(0, SeekOrigin.Begin);
            System.Xml.Serialization.XmlSerializer serializerIn = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarNfseFaixaResposta));
            // Deserialization throws if the reply root is not ConsultarNfseFaixaResposta.
            nfse_embras.ConsultarNfseFaixaResposta recebido = (nfse_embras.ConsultarNfseFaixaResposta)serializerIn.Deserialize(streamOut);

            //----------------------- Converte para retorno integrador
            ConsultarNfseFaixaResposta respAbrasf = ConverteConsultarNfseResposta(recebido);

            //----------------------- Serializa para string
            streamOut = new MemoryStream(512000);
            // Serialized with the integrator's ConsultarNfseFaixaResposta type before being
            // returned through resposta.
            serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(ConsultarNfseFaixaResposta));
            serializerOut.Serialize(streamOut, respAbrasf);
            // Rewind so the following Read copies the whole serialized reply.
            streamOut.Seek(0, SeekOrigin.Begin);
            dados = new Byte[streamOut.Length];
            streamOut.Read(dados, 0, (int)streamOut.Length);
            resposta = System.Text.Encoding.UTF8.GetString(dados);
            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + respostaWS);

        }

        /// <summary>
        /// Cancels one NFS-e. It signs InfPedidoCancelamento when a certificate is given,
        /// validates, calls CancelarNfse, and rebuilds the reply text with
        /// ConverteCancelarNfseRespostaOrig.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_embras_pindamonhangaba BeltaroCancelarNfse " + VERSAO);


            //----------------------- Converte para ABRASF
            nfse_embras.CancelarNfseEnvio envioEmbras = ConverteCancelarNfseEnvio(envio);

            //----------------------- serializa para string
            Stream streamOut = new MemoryStream(512000);
            //exportando para enviar
            System.Xml.Serialization.XmlSerializer serializerOut = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.CancelarNfseEnvio));
            // Serializes the cancellation request after ConverteCancelarNfseEnvio has normalized
            // the note number.
            serializerOut.Serialize(streamOut, envioEmbras);
            streamOut.Seek(0, SeekOrigin.Begin);
            Byte[] dados = new Byte[streamOut.Length];
            streamOut.Read(dados, 0, (int)streamOut.Length);
            string xml = System.Text.Encoding.UTF8.GetString(dados);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            //----------------------- Carrega xml em XmlDocument
            System.Xml.XmlDocument oxml = new System.Xml.XmlDocument();
            // The DOM is required by both the signer and the validator.
            oxml.LoadXml(xml);

            //----------------------- Assina
            if (certificado != null)
            {
                // Signs the request element whose Id is copied unchanged from the integrator
                // request.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref oxml);
                // Refreshed only after signing; without a certificate, the serialized text is sent
                // exactly as produced.
                xml = oxml.OuterXml;
            }
            // Logged under the same label whether or not a signature was applied.
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

            //----------------------- Valida xml do envio
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras_pindamonhangaba.xsd", oxml);

            //----------------------- chama o WS
            string respostaWS;
            proxy_embras_pindamonhangaba.NfseWSService wsProxy = new proxy_embras_pindamonhangaba.NfseWSService();
            // The caller's address replaces the proxy's address.
            wsProxy.Url = url;
            if (url.StartsWith("https"))
            {
                wsProxy.ClientCertificates.Add(certificado);
            }

            // Sends the cancellation text with the shared header.
            respostaWS = wsProxy.CancelarNfse(CABECALHO, xml);
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respostaWS);

            // The conversion catches its own errors and returns an E99 message list instead of
            // throwing.
            resposta = ConverteCancelarNfseRespostaOrig(respostaWS, envio);
            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + respostaWS);
         }

        //----------------------- métodos implementados no plugin
        //----------------------- Outros métodos que sejam implementados no plugin

        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Returns the host's not-implemented message and ignores all of its arguments.
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        /// <summary>
        /// Maps an integrator lot into the asynchronous EnviarLoteRpsEnvio type. It applies the
        /// same per-RPS rules as ConverteEnviarLoteRpsSincronoEnvio, except that it does not check
        /// the envioABRASF setting to fill a zero CNAE.
        /// </summary>
        public nfse_embras.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_embras.EnviarLoteRpsEnvio envio = new nfse_embras.EnviarLoteRpsEnvio();
            envio.LoteRps = new nfse_embras.tcLoteRps();
            envio.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // The lot version is fixed at 2.02, matching the header's versaoDados.
            envio.LoteRps.versao = "2.02";
            envio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            envio.LoteRps.CpfCnpj = new nfse_embras.tcCpfCnpj();
            // The enum choice is mapped by name: Cnpj stays Cnpj and every other source value
            // becomes Cpf.
            envio.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            envio.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            envio.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            envio.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized by QuantidadeRps, not by the length of the source ListaRps. A
            // larger count makes ListaRps[i] throw; a smaller count silently drops the trailing
            // RPS.
            envio.LoteRps.ListaRps = new nfse_embras.tcDeclaracaoPrestacaoServico[envio.LoteRps.QuantidadeRps];

            for (int i = 0; i < envio.LoteRps.QuantidadeRps; i++)
            {
                envio.LoteRps.ListaRps[i] = new nfse_embras.tcDeclaracaoPrestacaoServico();
                envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_embras.tcInfDeclaracaoPrestacaoServico();
                nfse_embras.tcInfDeclaracaoPrestacaoServico infDest = envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                infDest.Rps = new nfse_embras.tcInfRps();
                nfse_embras.tcInfRps rpsDest = infDest.Rps;
                nfsetipos.tcInfRps rpsOrig = infOrig.Rps;
                infDest.Competencia = infOrig.Competencia;
                infDest.Servico = new nfse_embras.tcDadosServico();
                nfse_embras.tcDadosServico servicoDest = infDest.Servico;
                nfsetipos.tcDadosServico servicoOrig = infOrig.Servico;
                // Ids are positional: the first RPS becomes rps1 and the second rps2. The source
                // RPS Id is not kept.
                infDest.Id = "rps" + (i + 1);

                //----------------------- Rps
                rpsDest.IdentificacaoRps = new nfse_embras.tcIdentificacaoRps();
                rpsDest.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                rpsDest.DataEmissao = rpsOrig.DataEmissao;
                rpsDest.Status = rpsOrig.Status;
                // Substitution data is never forwarded.
                rpsDest.RpsSubstituido = null;

                // The Specified flag is copied together with the value, so the regime is omitted
                // whenever the source omitted it.
                infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
                infDest.IncentivoFiscal = infOrig.IncentivoFiscal;

                //----------------------- Valores
                servicoDest.Valores = new nfse_embras.tcValoresDeclaracaoServico();
                nfse_embras.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                // Each amount is copied together with its Specified flag, so an amount omitted in
                // the source stays omitted; ValorServicos has no flag and is always sent.
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valoresDest.ValorPis = valoresOrig.ValorPis;
                valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valoresDest.ValorCofins = valoresOrig.ValorCofins;
                valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valoresDest.ValorInss = valoresOrig.ValorInss;
                valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valoresDest.ValorIr = valoresOrig.ValorIr;
                valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valoresDest.ValorCsll = valoresOrig.ValorCsll;
                valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                valoresDest.ValorIss = valoresOrig.ValorIss;
                valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                valoresDest.Aliquota = valoresOrig.Aliquota;
                valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;

                //----------------------- Servico
                servicoDest.IssRetido = servicoOrig.IssRetido;
                // A withheld ISS (IssRetido 1) also sets ResponsavelRetencao to 1 and marks it as
                // specified. Any other value leaves it unspecified.
                if (servicoDest.IssRetido == 1)
                {
                    servicoDest.ResponsavelRetencao = 1;
                    servicoDest.ResponsavelRetencaoSpecified = true;
                }
                servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
                servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
                servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servicoDest.Discriminacao = servicoOrig.Discriminacao;
                servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
                // A null service country falls back to the default code 1058, which the
                // taker-address logic below compares against.
                if (servicoOrig.CodigoPais != null)
                    servicoDest.CodigoPais = servicoOrig.CodigoPais;
                else
                    servicoDest.CodigoPais = "1058";
                servicoDest.ExigibilidadeISS = servicoOrig.ExigibilidadeISS;
                // Cleared first so that MunicipioIncidencia is omitted unless the next test sets
                // it.
                servicoDest.MunicipioIncidenciaSpecified = false;
                // For ExigibilidadeISS 1, 6 or 7, the service municipality is also sent as
                // MunicipioIncidencia. For example, 1 sends it and 3 omits it.
                if (servicoOrig.ExigibilidadeISS == 1 || servicoOrig.ExigibilidadeISS == 6 || servicoOrig.ExigibilidadeISS == 7)
                {
                    servicoDest.MunicipioIncidenciaSpecified = true;
                    servicoDest.MunicipioIncidencia = servicoOrig.CodigoMunicipio;
                }
                servicoDest.NumeroProcesso = servicoOrig.NumeroProcesso;

                //----------------------- Prestador
                infDest.Prestador = new nfse_embras.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfse_embras.tcCpfCnpj();
                // Provider choice mapping: only Cnpj is kept, and everything else becomes Cpf.
                infDest.Prestador.CpfCnpj.ItemElementName = infOrig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
                infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;

                //----------------------- Tomador
                nfsecomum.Log.WriteLine("0");
                // Tomador is always created, so an empty Tomador element is serialized even when
                // the source has none.
                infDest.Tomador = new nfse_embras.tcDadosTomador();
                nfsecomum.Log.WriteLine("1");
                if (infOrig.Tomador != null)
                {
                    nfsecomum.Log.WriteLine("2");
                    nfse_embras.tcDadosTomador tomadorDest = infDest.Tomador;
                    nfsetipos.tcDadosTomador tomadorOrig = infOrig.Tomador;
                    // Identification and its CpfCnpj are copied only when present, so a taker with
                    // no document keeps only its municipal registration.
                    if (tomadorOrig.IdentificacaoTomador != null)
                    {
                        tomadorDest.IdentificacaoTomador = new nfse_embras.tcIdentificacaoTomador();
                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_embras.tcCpfCnpj();
                            tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
                            tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;

                    // The ExigibilidadeISS 4 country override runs only when a Tomador exists. It
                    // reads ComplementoServicos at the same index, so that array needs an entry
                    // for this RPS.
                    if (servicoOrig.ExigibilidadeISS == 4)
                    {
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            servicoDest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                    }

                    if (tomadorOrig.Endereco != null)
                    {
                        // The address is copied field by field; the taker's country is added only
                        // under the condition below.
                        tomadorDest.Endereco = new nfse_embras.tcEndereco();
                        tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                        tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
                        tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                        tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                        tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                        tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                        tomadorDest.Endereco.Uf = tomadorOrig.Endereco.Uf;
                        // The taker's country is copied only when the trimmed service country is
                        // not 1058. For example, " 1058 " leaves it unset, while any other code
                        // copies it.
                        if (servicoDest.CodigoPais.Trim() != "1058" && servicoDest.CodigoPais != null)
                            tomadorDest.Endereco.CodigoPais = tomadorOrig.Endereco.CodigoPais.ToString();
                        tomadorDest.Endereco.Cep = tomadorOrig.Endereco.Cep;
                    }

                    // Contact is copied only when present, keeping the element out of the request
                    // otherwise.
                    if (tomadorOrig.Contato != null)
                    {
                        tomadorDest.Contato = new nfse_embras.tcContato();
                        tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
                        tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
                    }
                }

                // Intermediary data is never forwarded.
                infDest.Intermediario = null;
            }

            return envio;
        }

        /// <summary>
        /// Maps the integrator lot into the synchronous request sent by BeltaroEnviarLoteRps. For
        /// each of the QuantidadeRps entries it copies identification, values, service, provider
        /// and taker, fills defaults, and forces some flags. ComplementoServicos supplies CNAE and
        /// country data by the same index.
        /// </summary>
        public nfse_embras.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_embras.EnviarLoteRpsSincronoEnvio envio = new nfse_embras.EnviarLoteRpsSincronoEnvio();
            envio.LoteRps = new nfse_embras.tcLoteRps();
            envio.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            // Fixed at 2.02 to match the header sent with every call.
            envio.LoteRps.versao = "2.02";
            envio.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            envio.LoteRps.CpfCnpj = new nfse_embras.tcCpfCnpj();
            // Name-based enum mapping: Cnpj stays Cnpj, and any other value becomes Cpf.
            envio.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            envio.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            envio.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            envio.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // Sized by QuantidadeRps; the source ListaRps must hold at least that many entries or
            // the loop throws.
            envio.LoteRps.ListaRps = new nfse_embras.tcDeclaracaoPrestacaoServico[envio.LoteRps.QuantidadeRps];

            for (int i = 0; i < envio.LoteRps.QuantidadeRps; i++)
            {
                envio.LoteRps.ListaRps[i] = new nfse_embras.tcDeclaracaoPrestacaoServico();
                envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_embras.tcInfDeclaracaoPrestacaoServico();
                nfse_embras.tcInfDeclaracaoPrestacaoServico infDest = envio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                infDest.Rps = new nfse_embras.tcInfRps();
                nfse_embras.tcInfRps rpsDest = infDest.Rps;
                nfsetipos.tcInfRps rpsOrig = infOrig.Rps;
                infDest.Competencia = infOrig.Competencia;
                infDest.Servico = new nfse_embras.tcDadosServico();
                nfse_embras.tcDadosServico servicoDest = infDest.Servico;
                nfsetipos.tcDadosServico servicoOrig = infOrig.Servico;
                // Ids are positional, so the first RPS becomes rps1. The signer in
                // BeltaroEnviarLoteRps targets InfDeclaracaoPrestacaoServico through this Id
                // attribute.
                infDest.Id = "rps" + (i + 1);

                //----------------------- Rps
                rpsDest.IdentificacaoRps = new nfse_embras.tcIdentificacaoRps();
                rpsDest.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                rpsDest.DataEmissao = rpsOrig.DataEmissao;
                rpsDest.Status = rpsOrig.Status;
                // Substitution data is never forwarded.
                rpsDest.RpsSubstituido = null;

                // The regime is copied along with its Specified flag.
                infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
                infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
                infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
                infDest.IncentivoFiscal = infOrig.IncentivoFiscal;

                //----------------------- Valores
                servicoDest.Valores = new nfse_embras.tcValoresDeclaracaoServico();
                nfse_embras.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                // Each amount and its Specified flag travel together, so omitted amounts stay
                // omitted.
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valoresDest.ValorPis = valoresOrig.ValorPis;
                valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valoresDest.ValorCofins = valoresOrig.ValorCofins;
                valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valoresDest.ValorInss = valoresOrig.ValorInss;
                valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valoresDest.ValorIr = valoresOrig.ValorIr;
                valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valoresDest.ValorCsll = valoresOrig.ValorCsll;
                valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                valoresDest.ValorIss = valoresOrig.ValorIss;
                valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                valoresDest.Aliquota = valoresOrig.Aliquota;
                valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;

                //----------------------- Servico
                servicoDest.IssRetido = servicoOrig.IssRetido;
                // A withheld ISS (IssRetido 1) sets ResponsavelRetencao to 1 and marks it as
                // specified; other values leave it unspecified.
                if (servicoDest.IssRetido == 1)
                {
                    servicoDest.ResponsavelRetencao = 1;
                    servicoDest.ResponsavelRetencaoSpecified = true;
                }
                servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
                servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
                servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servicoDest.Discriminacao = servicoOrig.Discriminacao;
                servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;

                // Per-provider setting looked up by the lot CNPJ/CPF. Only the exact lowercase
                // text "sim" enables the CNAE fallback.
                string envioAbrasf = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "envioABRASF");
                if (envioAbrasf.Equals("sim"))
                {
                    // A zero CNAE is replaced by the complement's CNAE and marked as specified.
                    // For example, CodigoCnae 0 with complement 1234567 sends 1234567, while a
                    // non-zero value is kept.
                    if (servicoDest.CodigoCnae == 0)
                    {
                        servicoDest.CodigoCnae = orig.ComplementoServicos[i].Servico.CodigoCnae;
                        servicoDest.CodigoCnaeSpecified = true;
                    }
                }

                // A null service country falls back to the default code 1058.
                if (servicoOrig.CodigoPais != null)
                    servicoDest.CodigoPais = servicoOrig.CodigoPais;
                else
                    servicoDest.CodigoPais = "1058";
                servicoDest.ExigibilidadeISS = servicoOrig.ExigibilidadeISS;
                // Cleared first so that MunicipioIncidencia is omitted unless the test below
                // applies.
                servicoDest.MunicipioIncidenciaSpecified = false;
                // For ExigibilidadeISS 1, 6 or 7, the service municipality is repeated as
                // MunicipioIncidencia; other values omit it.
                if (servicoOrig.ExigibilidadeISS == 1 || servicoOrig.ExigibilidadeISS == 6 || servicoOrig.ExigibilidadeISS == 7)
                {
                    servicoDest.MunicipioIncidenciaSpecified = true;
                    servicoDest.MunicipioIncidencia = servicoOrig.CodigoMunicipio;
                }
                servicoDest.NumeroProcesso = servicoOrig.NumeroProcesso;

                //----------------------- Prestador
                infDest.Prestador = new nfse_embras.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfse_embras.tcCpfCnpj();
                // Provider choice: only Cnpj is kept as Cnpj, and all other values become Cpf.
                infDest.Prestador.CpfCnpj.ItemElementName = infOrig.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
                infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;

                //----------------------- Tomador
                infDest.Tomador = new nfse_embras.tcDadosTomador();
                // Tomador was already created above, so when the source has none an empty element
                // is sent.
                if (infOrig.Tomador != null)
                {
                    nfse_embras.tcDadosTomador tomadorDest = infDest.Tomador;
                    nfsetipos.tcDadosTomador tomadorOrig = infOrig.Tomador;
                    // Identification and its document are copied only when present.
                    if (tomadorOrig.IdentificacaoTomador != null)
                    {
                        tomadorDest.IdentificacaoTomador = new nfse_embras.tcIdentificacaoTomador();
                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_embras.tcCpfCnpj();
                            tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
                            tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;

                    // For ExigibilidadeISS 4 with a Tomador present, a non-null complement country
                    // replaces the service country, which then also drives the address test below.
                    if (servicoOrig.ExigibilidadeISS == 4)
                    {
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            servicoDest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                    }

                    // The taker's address is copied field by field; its country depends on the
                    // service country.
                    if (tomadorOrig.Endereco != null)
                    {
                        tomadorDest.Endereco = new nfse_embras.tcEndereco();
                        tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                        tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
                        tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                        tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                        tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                        tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                        tomadorDest.Endereco.Uf = tomadorOrig.Endereco.Uf;
                        // The taker's country is copied only when the trimmed service country
                        // differs from 1058.
                        if (servicoDest.CodigoPais.Trim() != "1058" && servicoDest.CodigoPais != null)
                            tomadorDest.Endereco.CodigoPais = tomadorOrig.Endereco.CodigoPais.ToString();
                        tomadorDest.Endereco.Cep = tomadorOrig.Endereco.Cep;
                    }

                    // Contact is copied only when present.
                    if (tomadorOrig.Contato != null)
                    {
                        tomadorDest.Contato = new nfse_embras.tcContato();
                        tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
                        tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
                    }
                }

                // Intermediary data is never forwarded.
                infDest.Intermediario = null;
            }

            return envio;
        }

        /// <summary>
        /// Builds a lot-status query from the provider identity and the protocol.
        /// BeltaroConsultarLoteRps answers lot queries through the RPS query instead of using this
        /// request.
        /// </summary>
        public nfse_embras.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_embras.ConsultarLoteRpsEnvio envio = new nfse_embras.ConsultarLoteRpsEnvio();
            envio.Prestador = new nfse_embras.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new nfse_embras.tcCpfCnpj();
            // Name-based enum mapping: Cnpj stays Cnpj, and anything else becomes Cpf.
            envio.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            envio.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            envio.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return envio;
        }

        /// <summary>
        /// Maps a deserialized lot-query reply. The Situacao 3 branch parses psXml directly. The
        /// type checks that follow run afterwards and replace dest.Item whenever orig.Item is a
        /// message list or an NFS-e list, so the XML-parsed messages survive only for other item
        /// types. orig.Item must be non-null because GetType is called on it.
        /// </summary>
        public ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_embras.ConsultarLoteRpsResposta orig, string psXml)
        {
            ConsultarLoteRpsResposta dest = new ConsultarLoteRpsResposta();
            // Situacao is copied unchanged and also chooses the raw-XML branch below.
            dest.Situacao = orig.Situacao;

            if (dest.Situacao == 3)
            {
                dest.Item = new ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLoteXml(psXml, (ListaMensagemRetornoLote)dest.Item);
            }

            // GetType is compared for exact runtime types, so a subclass of these item types would
            // match no branch.
            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetorno))
            {
                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_embras.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetornoLote))
            {
                dest.Item = new ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_embras.ListaMensagemRetornoLote)orig.Item, (ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_embras.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new ConsultarLoteRpsRespostaListaNfse();
                nfse_embras.ConsultarLoteRpsRespostaListaNfse listaOrig = (nfse_embras.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                // A missing CompNfse array is treated as empty, which gives an empty ListaNfse
                // instead of an exception.
                nfse_embras.tcCompNfse[] compOrig = listaOrig.CompNfse ?? new nfse_embras.tcCompNfse[0];
                tcCompNfse[] listaNfse = new tcCompNfse[compOrig.Length];
                for (int i = 0; i < compOrig.Length; i++)
                {
                    listaNfse[i] = new tcCompNfse();
                    listaNfse[i].Nfse = new tcNfse();
                    // Every converted NFS-e is labelled version 2.00.
                    listaNfse[i].Nfse.versao = "2.00";
                    listaNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    // ConverteNfse fills the newly created InfNfse in place.
                    ConverteNfse(compOrig[i].Nfse.InfNfse, listaNfse[i].Nfse.InfNfse);
                }
                ((ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }

            return dest;
        }

        /// <summary>
        /// Copies provider and RPS identification field by field; only the CNPJ/CPF choice is
        /// translated between the two enum types.
        /// </summary>
        public nfse_embras.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_embras.ConsultarNfseRpsEnvio envio = new nfse_embras.ConsultarNfseRpsEnvio();
            envio.Prestador = new nfse_embras.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new nfse_embras.tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            envio.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            envio.IdentificacaoRps = new nfse_embras.tcIdentificacaoRps();
            envio.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            envio.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            envio.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return envio;
        }

        /// <summary>
        /// Builds a range query in which numbers of exactly 15 characters are shortened and all
        /// other lengths pass through unchanged.
        /// </summary>
        public nfse_embras.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            nfse_embras.ConsultarNfseFaixaEnvio envio = new nfse_embras.ConsultarNfseFaixaEnvio();
            envio.Prestador = new nfse_embras.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new nfse_embras.tcCpfCnpj();
            envio.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            envio.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            envio.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            envio.Faixa = new nfse_embras.ConsultarNfseFaixaEnvioFaixa();

            // A 15-character number drops its first four characters and its leading zeros. For
            // example, "123400000000056" becomes "00000000056" and then "56". int.Parse throws on
            // non-digits or on a value above int.MaxValue.
            if (orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Length == 15)
                envio.Faixa.NumeroNfseInicial = int.Parse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4)).ToString();
            else
                envio.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

            // The same rule is applied to the upper bound independently, so the two bounds may
            // arrive in different formats.
            if (orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Length == 15)
                envio.Faixa.NumeroNfseFinal = int.Parse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(4)).ToString();
            else
                envio.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;

            // The page number is passed through unchanged.
            envio.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return envio;
        }

        /// <summary>
        /// Maps the range reply to a message list or an NFS-e list, chosen by the exact runtime
        /// type of orig.Item. Any other type leaves dest.Item null.
        /// </summary>
        public ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_embras.ConsultarNfseFaixaResposta orig)
        {
            ConsultarNfseFaixaResposta dest = new ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetorno))
            {
                dest.Item = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_embras.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_embras.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new ConsultarNfseFaixaRespostaListaNfse();
                nfse_embras.ConsultarNfseFaixaRespostaListaNfse listaOrig = (nfse_embras.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                // A missing CompNfse array becomes an empty list.
                nfse_embras.tcCompNfse[] compOrig = listaOrig.CompNfse ?? new nfse_embras.tcCompNfse[0];
                tcCompNfse[] listaNfse = new tcCompNfse[compOrig.Length];
                for (int i = 0; i < compOrig.Length; i++)
                {
                    listaNfse[i] = new tcCompNfse();
                    listaNfse[i].Nfse = new tcNfse();
                    // Each converted note is labelled version 2.00, as in the lot-query mapping.
                    listaNfse[i].Nfse.versao = "2.00";
                    listaNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    ConverteNfse(compOrig[i].Nfse.InfNfse, listaNfse[i].Nfse.InfNfse);
                }
                ((ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }

            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. It shortens a 15-character NFS-e number the same way as
        /// the range query and always marks CodigoCancelamento as specified, so the element is
        /// always serialized.
        /// </summary>
        public nfse_embras.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfsetipos.tcInfPedidoCancelamento pedidoOrig = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento;

            nfse_embras.CancelarNfseEnvio envio = new nfse_embras.CancelarNfseEnvio();
            envio.Pedido = new nfse_embras.tcPedidoCancelamento();
            envio.Pedido.InfPedidoCancelamento = new nfse_embras.tcInfPedidoCancelamento();
            nfse_embras.tcInfPedidoCancelamento pedidoDest = envio.Pedido.InfPedidoCancelamento;
            // The Id is kept unchanged because BeltaroCancelarNfse signs this element through it.
            pedidoDest.Id = pedidoOrig.Id;
            pedidoDest.IdentificacaoNfse = new nfse_embras.tcIdentificacaoNfse();
            pedidoDest.IdentificacaoNfse.CpfCnpj = new nfse_embras.tcCpfCnpj();
            pedidoDest.IdentificacaoNfse.CpfCnpj.ItemElementName = pedidoOrig.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? nfse_embras.ItemChoiceType.Cnpj : nfse_embras.ItemChoiceType.Cpf;
            pedidoDest.IdentificacaoNfse.CpfCnpj.Item = pedidoOrig.IdentificacaoNfse.CpfCnpj.Item;
            pedidoDest.IdentificacaoNfse.InscricaoMunicipal = pedidoOrig.IdentificacaoNfse.InscricaoMunicipal;

            // A 15-character number loses its first four characters and its leading zeros. For
            // example, "123400000000056" becomes "56"; other lengths are sent as given.
            if (pedidoOrig.IdentificacaoNfse.Numero.Length == 15)
                pedidoDest.IdentificacaoNfse.Numero = int.Parse(pedidoOrig.IdentificacaoNfse.Numero.Substring(4)).ToString();
            else
                pedidoDest.IdentificacaoNfse.Numero = pedidoOrig.IdentificacaoNfse.Numero;

            // The municipality code is copied from the request and is read again by
            // MontaRetCancelamento when the reply is built.
            pedidoDest.IdentificacaoNfse.CodigoMunicipio = pedidoOrig.IdentificacaoNfse.CodigoMunicipio;
            pedidoDest.CodigoCancelamento = pedidoOrig.CodigoCancelamento;
            pedidoDest.CodigoCancelamentoSpecified = true;
            return envio;
        }

        /// <summary>
        /// Copies lot messages together with their RPS identification; Correcao is not copied. A
        /// null or empty source leaves dest.MensagemRetorno null. Each source message must carry
        /// IdentificacaoRps, because it is dereferenced.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_embras.ListaMensagemRetornoLote orig, ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Copies a provider NFS-e into the integrator type. PrestadorServico must be present,
        /// because it is dereferenced without a check. Values, address, generating body and
        /// declaration are copied only when present. The method returns early, leaving the
        /// declaration null, when the source has none.
        /// </summary>
        private void ConverteNfse(nfse_embras.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // Substitution and extra information are always cleared.
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // ValoresNfse stays null when the source has none.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // Convert.ToInt16 returns 0 for a null string and throws for empty or non-numeric
                // text. The catch only logs, leaving CodigoPais at its default of 0.
                try
                {
                    nfseDest.EnderecoPrestadorServico.CodigoPais = Convert.ToInt16(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                }
                catch
                {
                    nfsecomum.Log.WriteLine("ERRO: Conversão do CodigoPais do Prestador. (ConverteNfse)");
                }
                // The country is emitted only when the conversion produced a non-zero value, so a
                // failed or null code is simply omitted.
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseDest.EnderecoPrestadorServico.CodigoPais != 0;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // The note header above is kept even when the declaration is missing.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_embras.tcInfDeclaracaoPrestacaoServico infOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            //----------------------- Rps
            infDest.Rps = new nfsetipos.tcInfRps();
            infDest.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            infDest.Rps.IdentificacaoRps.Numero = infOrig.Rps.IdentificacaoRps.Numero;
            infDest.Rps.IdentificacaoRps.Serie = infOrig.Rps.IdentificacaoRps.Serie;
            infDest.Rps.IdentificacaoRps.Tipo = infOrig.Rps.IdentificacaoRps.Tipo;
            infDest.Rps.DataEmissao = infOrig.Rps.DataEmissao;
            // Status is always set to 1, whatever the source RPS says.
            infDest.Rps.Status = 1;
            infDest.Rps.RpsSubstituido = null;
            // Competencia is copied unchanged from the source declaration.
            infDest.Competencia = infOrig.Competencia;

            //----------------------- Servico
            if (infOrig.Servico != null)
            {
                infDest.Servico = new nfsetipos.tcDadosServico();
                nfse_embras.tcDadosServico servicoOrig = infOrig.Servico;
                nfsetipos.tcDadosServico servicoDest = infDest.Servico;

                // Values are copied with their Specified flags only when the source has a Valores
                // block.
                if (servicoOrig.Valores != null)
                {
                    infDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_embras.tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
                    nfsetipos.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                    valoresDest.ValorServicos = valoresOrig.ValorServicos;
                    valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                    valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                    valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                    valoresDest.ValorPis = valoresOrig.ValorPis;
                    valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                    valoresDest.ValorCofins = valoresOrig.ValorCofins;
                    valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                    valoresDest.ValorInss = valoresOrig.ValorInss;
                    valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                    valoresDest.ValorIr = valoresOrig.ValorIr;
                    valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                    valoresDest.ValorCsll = valoresOrig.ValorCsll;
                    valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                    valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                    valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                    valoresDest.ValorIss = valoresOrig.ValorIss;
                    valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                    valoresDest.Aliquota = valoresOrig.Aliquota;
                    valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                    valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                    valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                    valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                }

                servicoDest.IssRetido = servicoOrig.IssRetido;
                // The retention responsibility flag and its value are copied as received, with no
                // defaulting in this direction.
                servicoDest.ResponsavelRetencaoSpecified = servicoOrig.ResponsavelRetencaoSpecified;
                servicoDest.ResponsavelRetencao = servicoOrig.ResponsavelRetencao;
                servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
                servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
                servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
                servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
                servicoDest.Discriminacao = servicoOrig.Discriminacao;
                servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
                servicoDest.CodigoPais = servicoOrig.CodigoPais;
                servicoDest.ExigibilidadeISS = servicoOrig.ExigibilidadeISS;
                servicoDest.MunicipioIncidenciaSpecified = servicoOrig.MunicipioIncidenciaSpecified;
                servicoDest.MunicipioIncidencia = servicoOrig.MunicipioIncidencia;
                servicoDest.NumeroProcesso = servicoOrig.NumeroProcesso;
            }

            //----------------------- Prestador
            if (infOrig.Prestador != null)
            {
                infDest.Prestador = new tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new tcCpfCnpj();
                // The provider choice is forced to Cnpj, whatever the reply carried.
                infDest.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                infDest.Prestador.CpfCnpj.Item = infOrig.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = infOrig.Prestador.InscricaoMunicipal;
            }

            //----------------------- Tomador
            if (infOrig.Tomador != null)
            {
                infDest.Tomador = new nfsetipos.tcDadosTomador();
                if (infOrig.Tomador.IdentificacaoTomador != null)
                {
                    infDest.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (infOrig.Tomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        infDest.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        // The taker choice is mapped by name: Cnpj stays Cnpj, and all other
                        // values become Cpf.
                        infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_embras.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                        infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                infDest.Tomador.RazaoSocial = infOrig.Tomador.RazaoSocial;

                if (infOrig.Tomador.Endereco != null)
                {
                    infDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDest.Tomador.Endereco.Endereco = infOrig.Tomador.Endereco.Endereco;
                    infDest.Tomador.Endereco.Numero = infOrig.Tomador.Endereco.Numero;
                    infDest.Tomador.Endereco.Complemento = infOrig.Tomador.Endereco.Complemento;
                    infDest.Tomador.Endereco.Bairro = infOrig.Tomador.Endereco.Bairro;
                    infDest.Tomador.Endereco.CodigoMunicipioSpecified = infOrig.Tomador.Endereco.CodigoMunicipioSpecified;
                    infDest.Tomador.Endereco.CodigoMunicipio = infOrig.Tomador.Endereco.CodigoMunicipio;
                    infDest.Tomador.Endereco.Uf = infOrig.Tomador.Endereco.Uf;
                    // Unlike the provider address, Specified follows the raw text. A non-empty but
                    // unparsable code is therefore marked as specified with value 0.
                    infDest.Tomador.Endereco.CodigoPaisSpecified = infOrig.Tomador.Endereco.CodigoPais != null && infOrig.Tomador.Endereco.CodigoPais != "";
                    try
                    {
                        // Convert.ToInt16 throws on non-numeric text; the catch below only logs
                        // it.
                        infDest.Tomador.Endereco.CodigoPais = Convert.ToInt16(infOrig.Tomador.Endereco.CodigoPais);
                    }
                    catch
                    {
                        nfsecomum.Log.WriteLine("ERRO: Conversão do CodigoPais do Tomador.");
                    }
                    infDest.Tomador.Endereco.Cep = infOrig.Tomador.Endereco.Cep;
                }

                if (infOrig.Tomador.Contato != null)
                {
                    infDest.Tomador.Contato = new nfsetipos.tcContato();
                    infDest.Tomador.Contato.Email = infOrig.Tomador.Contato.Email;
                    infDest.Tomador.Contato.Telefone = infOrig.Tomador.Contato.Telefone;
                }
            }

            // Intermediary and construction data are never carried over.
            infDest.Intermediario = null;
            infDest.ConstrucaoCivil = null;
            infDest.RegimeEspecialTributacaoSpecified = infOrig.RegimeEspecialTributacaoSpecified;
            infDest.RegimeEspecialTributacao = infOrig.RegimeEspecialTributacao;
            // A zero regime is replaced by 1, while Specified is copied as is. For example, a
            // source of 0 and unspecified becomes 1 and unspecified.
            if (infDest.RegimeEspecialTributacao == 0)
                infDest.RegimeEspecialTributacao = 1;
            infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
            infDest.IncentivoFiscal = infOrig.IncentivoFiscal;
        }

        /// <summary>
        /// Reads lot messages straight from raw XML. The first child of each MensagemRetorno is
        /// taken as the RPS identification holding Numero, Serie and Tipo; Codigo and Mensagem are
        /// read from the message itself. A missing element makes the indexer return null and
        /// InnerText throw.
        /// </summary>
        private void ConverteListaMensagemRetornoLoteXml(string psXml, ListaMensagemRetornoLote dest)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(psXml);
            // No namespace argument is given, so this matches only elements whose qualified name
            // is exactly MensagemRetorno.
            XmlNodeList mensagens = xmlDoc.GetElementsByTagName("MensagemRetorno");

            // Sized by the number of messages found, so no messages give an empty array rather
            // than null.
            dest.MensagemRetorno = new tcMensagemRetornoLote[mensagens.Count];
            for (int i = 0; i < mensagens.Count; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new tcIdentificacaoRps();
                // Depends on child order: FirstChild must be the identification element, not
                // Codigo.
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = mensagens[i].FirstChild["Numero"].InnerText;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = mensagens[i].FirstChild["Serie"].InnerText;
                // Tipo must parse as a signed byte, from -128 to 127, or sbyte.Parse throws.
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = sbyte.Parse(mensagens[i].FirstChild["Tipo"].InnerText);
                dest.MensagemRetorno[i].Codigo = mensagens[i]["Codigo"].InnerText;
                dest.MensagemRetorno[i].Mensagem = mensagens[i]["Mensagem"].InnerText;
            }
        }

        /// <summary>
        /// Rebuilds a lot-query reply from the provider's raw text. Any MensagemRetorno turns it
        /// into a message list with a computed Situacao. With no messages, the text is treated as
        /// an issued note and expanded by MontaCompNfse. All failures become a Situacao 1 reply
        /// with code E99.
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respPref, BeltaroConsultarLoteRpsEnvio envio)
        {
            string resposta = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                try
                {
                    // If parsing fails, an XML declaration is prepended below and parsing is tried
                    // once more; a second failure reaches the outer catch.
                    xmlDoc.LoadXml(respPref);
                }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlDoc.LoadXml(respPref);
                }

                // The wildcard namespace matches MensagemRetorno by local name in any namespace.
                XmlNodeList mensagens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");

                if (mensagens != null && mensagens.Count > 0)
                {
                    string listaMensagens = "";
                    // Starts at 3 and drops to 2 only if a specific code appears in the messages
                    // below.
                    string situacao = "3";
                    foreach (XmlNode mensagem in mensagens)
                    {
                        // Children are read by position as Codigo, Mensagem and Correcao. A
                        // message with fewer than three child nodes makes Item return null and
                        // InnerText throw, which ends in the E99 reply.
                        listaMensagens = listaMensagens
                            + "<MensagemRetorno>\n<Codigo>" + mensagem.ChildNodes.Item(0).InnerText
                            + "</Codigo>\n<Mensagem>" + mensagem.ChildNodes.Item(1).InnerText
                            + "</Mensagem>\n<Correcao>" + mensagem.ChildNodes.Item(2).InnerText
                            + "</Correcao>\n</MensagemRetorno>\n";

                        // Any message with code E92 or E180 sets the situation for the whole reply
                        // to 2. For example, codes E10 and E92 together give 2, while E10 alone
                        // keeps 3.
                        if (mensagem.ChildNodes.Item(0).InnerText.Equals("E92") || mensagem.ChildNodes.Item(0).InnerText.Equals("E180"))
                            situacao = "2";
                    }

                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>" + situacao
                        + "</Situacao>\n<ListaMensagemRetorno>\n" + listaMensagens
                        + "</ListaMensagemRetorno>\n</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // No messages means the reply is treated as an issued note: its fields are
                    // assembled into one CompNfse and wrapped with Situacao 4.
                    string compNfse = MontaCompNfse(respPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>4</Situacao>\n<ListaNfse>\n" + compNfse + "</ListaNfse>\n</ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2(catch): " + ex.Message);
                // Any failure, including a second parse error or missing nodes, produces Situacao
                // 1 with code E99 instead of an exception.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao>\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E99</Codigo>\n<Mensagem>Erro de exceção no plugin_embras_pindamonhangaba</Mensagem>\n<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</ConsultarLoteRpsResposta>";
            }
            return resposta;
        }

        /// <summary>
        /// Builds one ABRASF CompNfse block as text, using the first occurrence of each needed
        /// element in the provider reply. The NFS-e number, verification code, RPS identification,
        /// emission date and Simples Nacional flag come from the reply. A missing element makes an
        /// index return null and InnerText throw, which the calling converters catch.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external resources.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respPrefeitura);
            // Numero is matched in any namespace and taken in document order, so numeros[0] is
            // whichever Numero element appears first in the reply.
            XmlNodeList numeros = xmlDoc.GetElementsByTagName("Numero", "*");
            XmlNodeList codigosVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");
            // These two lookups have no namespace argument, so they match only elements whose
            // qualified name is exactly IdentificacaoRps or DataEmissao.
            XmlNodeList identificacoesRps = xmlDoc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList datasEmissao = xmlDoc.GetElementsByTagName("DataEmissao");
            XmlNodeList optantesSimples = xmlDoc.GetElementsByTagName("OptanteSimplesNacional", "*");

            // The children of the RPS identification are read by position as number, series and
            // type.
            string numeroRps = identificacoesRps[0].ChildNodes[0].InnerText;
            string serieRps = identificacoesRps[0].ChildNodes[1].InnerText;
            string tipoRps = identificacoesRps[0].ChildNodes[2].InnerText;
            string dataEmissao = datasEmissao[0].InnerText;
            string numeroNfse = "";

            // Unless the provider's setting says to keep the municipal number as received, the
            // number is normalized by retornaNumeroNfse.
            if (!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
                numeroNfse = retornaNumeroNfse(numeros[0].InnerText);
            else
                numeroNfse = numeros[0].InnerText;

            // IncentivoFiscal is always sent as 2.
            string incentivoFiscal = "2";
            // A date-only value (yyyy-MM-dd, 10 characters) gets T00:00:00 appended, while a value
            // that already has a time passes unchanged. The same value fills the NFS-e emission
            // date, the RPS emission date and Competencia.
            if (dataEmissao.Length < 12)
                dataEmissao += "T00:00:00";

            // Assembled by plain concatenation with fixed indentation; the RPS Status is always 1.
            string compNfse = "<CompNfse>\n <Nfse>\n  <InfNfse>\n   <Numero>" + numeroNfse
                + "</Numero>\n   <CodigoVerificacao>" + codigosVerificacao[0].InnerText
                + "</CodigoVerificacao>\n   <DataEmissao>" + dataEmissao
                + "</DataEmissao>\n   <DeclaracaoPrestacaoServico>\n   <InfDeclaracaoPrestacaoServico>\n    <Rps>\n     <IdentificacaoRps>\n      <Numero>" + numeroRps
                + "</Numero>\n      <Serie>" + serieRps
                + "</Serie>\n      <Tipo>" + tipoRps
                + "</Tipo>\n     </IdentificacaoRps>\n     <DataEmissao>" + dataEmissao
                + "</DataEmissao>\n     <Status>1</Status>\n    </Rps>\n    <Competencia>" + dataEmissao
                + "</Competencia>\n";

            // OptanteSimplesNacional is written only when the reply has one, matched in any
            // namespace.
            if (optantesSimples != null && optantesSimples.Count > 0)
                compNfse = compNfse + "    <OptanteSimplesNacional>" + optantesSimples[0].InnerText + "</OptanteSimplesNacional>\n";

            compNfse = compNfse + "    <IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>\n";
            // Closes every element opened above, in reverse order.
            compNfse += "   </InfDeclaracaoPrestacaoServico>\n   </DeclaracaoPrestacaoServico>\n  </InfNfse>\n </Nfse>\n</CompNfse>\n";
            return compNfse;
        }

        /// <summary>
        /// Normalizes a note number to digits without leading zeros. If the trimmed length is above
        /// 11, the first four characters of the untrimmed text are dropped; for example,
        /// "123400000000056" gives "56". A value that fails int.Parse is retried without its first
        /// character, so "A57" gives "57". An empty value returns "0".
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numero = 0;
            if (numeroNfse.Trim().Length > 11)
            {
                // long.Parse also strips the leading zeros, so the remaining digits become a plain
                // number before the int parse below.
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }

            if (numeroNfse != null && numeroNfse != "")
            {
                try
                {
                    // This retry handles a single leading non-digit; a value that still fails
                    // throws to the caller.
                    numero = int.Parse(numeroNfse);
                }
                catch
                {
                    numero = int.Parse(numeroNfse.Substring(1));
                }
            }
            return numero.ToString();
        }

        /// <summary>
        /// Rebuilds an RPS-query reply from raw text. If any Numero element is present, a note was
        /// found and MontaCompNfse builds it. Otherwise the MensagemRetorno elements are copied
        /// into a message list. All exceptions turn into an E99 message list.
        /// </summary>
        public string ConverteConsultarNfseRpsRespostaOrig(string respPref, BeltaroConsultarNfseRpsEnvio envio)
        {
            string resposta = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                try
                {
                    // If parsing fails, a declaration is prepended below and parsing is retried
                    // once; a second failure reaches the outer catch.
                    xmlDoc.LoadXml(respPref);
                }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlDoc.LoadXml(respPref);
                }

                // Matched by local name in any namespace; its presence is the only test for a
                // found note.
                XmlNodeList numeros = xmlDoc.GetElementsByTagName("Numero", "*");

                if (numeros != null && numeros.Count > 0)
                {
                    // The found-note text carries an XML declaration and the message form does
                    // not. BeltaroConsultarLoteRps later edits this text by tag replacement.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + MontaCompNfse(respPref, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    XmlNodeList mensagens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string listaMensagens = "";
                    foreach (XmlNode mensagem in mensagens)
                    {
                        // Messages are read by child position: first Codigo, second Mensagem,
                        // third Correcao. Fewer than three children make Item return null and fall
                        // through to the catch.
                        listaMensagens = listaMensagens
                            + "<MensagemRetorno><Codigo>" + mensagem.ChildNodes.Item(0).InnerText
                            + "</Codigo><Mensagem>" + mensagem.ChildNodes.Item(1).InnerText
                            + "</Mensagem><Correcao>" + mensagem.ChildNodes.Item(2).InnerText
                            + "</Correcao></MensagemRetorno>";
                    }
                    // No Situacao is written here; BeltaroConsultarLoteRps adds one when it reuses
                    // this reply.
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>" + listaMensagens + "</ListaMensagemRetorno>\n</ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2(catch): " + ex.Message);
                // The fallback keeps the ListaMensagemRetorno tag, so the lot-query rewrite still
                // inserts Situacao 3 before it.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E99</Codigo>\n<Mensagem>Erro de exceção no plugin_embras_pindamonhangaba</Mensagem>\n<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</ConsultarNfseRpsResposta>";
            }
            return resposta;
        }

        /// <summary>
        /// Rebuilds a cancellation reply from raw text. A Numero element anywhere signals a
        /// confirmed cancellation, which MontaRetCancelamento expands. Otherwise the messages are
        /// copied by position. There is no parse retry with a prepended declaration, and any
        /// failure returns an E99 list.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio)
        {
            string resposta = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                // Unlike the query converters, a parse failure here goes straight to the catch.
                xmlDoc.LoadXml(respPref);
                // Matched in any namespace; finding at least one Numero selects the confirmation
                // branch.
                XmlNodeList numeros = xmlDoc.GetElementsByTagName("Numero", "*");

                if (numeros != null && numeros.Count > 0)
                {
                    // The confirmation is wrapped in CancelarNfseResposta together with an XML
                    // declaration.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + MontaRetCancelamento(respPref, envio) + "\n</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList mensagens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string listaMensagens = "";
                    foreach (XmlNode mensagem in mensagens)
                    {
                        // Children are read by position as Codigo, Mensagem and Correcao, as in
                        // the query converters.
                        listaMensagens = listaMensagens
                            + "<MensagemRetorno>\n<Codigo>" + mensagem.ChildNodes.Item(0).InnerText
                            + "</Codigo>\n<Mensagem>" + mensagem.ChildNodes.Item(1).InnerText
                            + "</Mensagem>\n<Correcao>" + mensagem.ChildNodes.Item(2).InnerText
                            + "</Correcao>\n</MensagemRetorno>\n";
                    }
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n" + listaMensagens + "</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                }
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                // The fixed E99 reply is returned instead of an exception, so the caller always
                // gets XML text.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_embras_pindamonhangaba</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return resposta;
        }

        /// <summary>
        /// Assembles RetCancelamento from the first Numero, Cnpj, InscricaoMunicipal,
        /// CodigoCancelamento and DataHora found in any namespace, plus CodigoMunicipio from the
        /// original request. If any of these is absent, the indexer yields null and InnerText
        /// throws, which ConverteCancelarNfseRespostaOrig turns into E99.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respPrefeitura);
            XmlNodeList cnpjs = xmlDoc.GetElementsByTagName("Cnpj", "*");
            XmlNodeList datasHora = xmlDoc.GetElementsByTagName("DataHora", "*");
            XmlNodeList numeros = xmlDoc.GetElementsByTagName("Numero", "*");
            XmlNodeList inscricoes = xmlDoc.GetElementsByTagName("InscricaoMunicipal", "*");
            XmlNodeList codigosCancelamento = xmlDoc.GetElementsByTagName("CodigoCancelamento", "*");

            // NfseCancelamento is given versao 2.01, unlike the 2.00 given to converted NFS-e. The
            // document type is always written as Cnpj.
            string retCancelamento = "<RetCancelamento>\n<NfseCancelamento versao=\"2.01\">\n<Confirmacao>\n<Pedido><InfPedidoCancelamento>\n<IdentificacaoNfse>\n<Numero>" + numeros[0].InnerText
                + "</Numero>\n<CpfCnpj>\n<Cnpj>" + cnpjs[0].InnerText
                + "</Cnpj>\n</CpfCnpj>\n<InscricaoMunicipal>" + inscricoes[0].InnerText
                + "</InscricaoMunicipal>\n<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString()
                + "</CodigoMunicipio>\n</IdentificacaoNfse>\n<CodigoCancelamento>" + codigosCancelamento[0].InnerText
                + "</CodigoCancelamento>\n</InfPedidoCancelamento>\n</Pedido>\n<DataHora>" + datasHora[0].InnerText
                + "</DataHora>\n</Confirmacao>\n</NfseCancelamento>\n</RetCancelamento>";
            return retCancelamento;
        }

        /// <summary>
        /// Maps the synchronous send reply by the exact runtime type of orig.Item. Both kinds of
        /// message list become a single ListaMensagemRetorno. An NFS-e list becomes NumeroLote,
        /// DataRecebimento and a protocol. Any other type leaves Items null.
        /// </summary>
        public EnviarLoteRpsResposta ConverteEnviarLoteRpsSincronoResposta(nfse_embras.EnviarLoteRpsSincronoResposta orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            EnviarLoteRpsResposta resposta = new EnviarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetorno))
            {
                // Items and ItemsElementName are parallel arrays: each element name tells the
                // serializer which choice the matching item is.
                resposta.Items = new object[1];
                resposta.ItemsElementName = new ItemsChoiceType3[1];
                resposta.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                resposta.Items[0] = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_embras.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)resposta.Items[0]);
            }

            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetornoLote))
            {
                resposta.Items = new object[1];
                resposta.ItemsElementName = new ItemsChoiceType3[1];
                resposta.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                resposta.Items[0] = new ListaMensagemRetorno();
                // Per-lot messages are flattened: their RPS identification is dropped and Correcao
                // stays unset.
                ConverteListaMensagemRetornoLote((nfse_embras.ListaMensagemRetornoLote)orig.Item, (ListaMensagemRetorno)resposta.Items[0]);
            }

            if (orig.Item.GetType() == typeof(nfse_embras.EnviarLoteRpsSincronoRespostaListaNfse))
            {
                // The protocol is built from the first RPS of the lot only. For example, Serie "A"
                // and Numero "57" give "A.57", which BeltaroConsultarLoteRps later splits on the
                // dot to query that RPS.
                nfsetipos.tcIdentificacaoRps identificacaoRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
                string protocolo = identificacaoRps.Serie + "." + identificacaoRps.Numero;
                nfse_embras.EnviarLoteRpsSincronoRespostaListaNfse listaNfse = (nfse_embras.EnviarLoteRpsSincronoRespostaListaNfse)orig.Item;

                resposta.Items = new object[3];
                resposta.ItemsElementName = new ItemsChoiceType3[3];
                resposta.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
                // The lot number is echoed from the request, not read from the reply.
                resposta.Items[0] = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                resposta.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
                // DataRecebimento is the emission date of the first returned note, so the reply
                // must contain at least one CompNfse.
                resposta.Items[1] = listaNfse.CompNfse[0].Nfse.InfNfse.DataEmissao;
                resposta.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
                resposta.Items[2] = protocolo;
            }

            return resposta;
        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao. orig.MensagemRetorno must be non-null, because its
        /// Length is read.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_embras.ListaMensagemRetorno orig, ListaMensagemRetorno dest)
        {
            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Overload that writes into the flat list type and is chosen by its second parameter. Only
        /// Codigo and Mensagem are copied, and orig.MensagemRetorno must be non-null.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_embras.ListaMensagemRetornoLote orig, ListaMensagemRetorno dest)
        {
            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
    }
}
