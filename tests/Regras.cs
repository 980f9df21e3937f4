/*
 * Tests the rules that the plug-in's operations depend on, calling conversions directly rather
 * than the service. A converted lot is signed at two levels, validated against the schema and
 * checked to fail verification once altered. Other tests cover schema rejection of a bad query,
 * the mapping of long NFS-e numbers and the filling of CNAE from the per-RPS complements.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using nfsetipos;
using plugins;
using Xunit;

namespace testes
{
    //----------------------- Regras em que as operacoes do plug-in se apoiam
    public class Regras
    {
        private readonly plugin_embras_pindamonhangaba plugin = new plugin_embras_pindamonhangaba();

        [Fact]
        public void LoteAssinadoPassaNoEsquemaEConfereAteSerAlterado()
        {
            // The inner `InfDeclaracaoPrestacaoServico` is signed before `LoteRps`, so the outer
            // signature covers the inner one. Validation then proves that both signatures still
            // fit the schema.
            XmlDocument lote = Amostras.Serializa(plugin.ConverteEnviarLoteRpsSincronoEnvio(Amostras.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps")));
            nfsecomum.AssinadorXml.AssinaXML(Amostras.Certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref lote);
            nfsecomum.AssinadorXml.AssinaXML(Amostras.Certificado, "LoteRps", "Id", null, ref lote);
            nfsecomum.ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_embras_pindamonhangaba.xsd", lote);

            XmlNodeList assinaturas = lote.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // The signatures land as children of Rps and of the root, in document order, with the
            // inner one first.
            Assert.Equal(new[] { "Rps", "EnviarLoteRpsSincronoEnvio" }, assinaturas.Cast<XmlNode>().Select(a => a.ParentNode.LocalName));
            Assert.True(Confere(assinaturas[0]) && Confere(assinaturas[1]));

            // ValorServicos sits inside both signed elements, so changing it after signing breaks
            // both digests.
            lote.GetElementsByTagName("ValorServicos")[0].InnerText = "1.00";
            Assert.False(Confere(assinaturas[0]));
            Assert.False(Confere(assinaturas[1]));
        }

        /// <summary>
        /// Checks the signature against the key carried in its own KeyInfo. It returns false when
        /// any referenced content changed.
        /// </summary>
        private static bool Confere(XmlNode assinatura)
        {
            SignedXml verificador = new SignedXml(assinatura.OwnerDocument);
            verificador.LoadXml((XmlElement)assinatura);
            return verificador.CheckSignature();
        }

        [Fact]
        public void MensagemForaDoEsquemaERecusadaComSeusErros()
        {
            BeltaroConsultarNfseRpsEnvio envio = Amostras.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "1A";
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = null;
            string resposta = "";
            // With port 1 and no certificate, the test only passes if the error text names both
            // the bad number and the missing Serie.
            Exception erro = Assert.ThrowsAny<Exception>(() => plugin.BeltaroConsultarNfseRps(envio, "http://localhost:1/", null, ref resposta));
            Assert.Contains("1A", erro.Message);
            Assert.Contains("Serie", erro.Message);
        }

        [Fact]
        public void NumeroDe15DigitosDoIntegradorViraONumeroDaPrefeitura()
        {
            BeltaroConsultarNfseEnvio consulta = Amostras.Le<BeltaroConsultarNfseEnvio>("ConsultarNfse");
            // A 15-digit integrator number loses its leading digits and zeros, becoming 42, while
            // the final number from the sample stays 100.
            consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "202600000000042";
            nfse_embras.ConsultarNfseFaixaEnvioFaixa faixa = plugin.ConverteConsultarNfseEnvio(consulta).Faixa;
            Assert.Equal("42", faixa.NumeroNfseInicial);
            Assert.Equal("100", faixa.NumeroNfseFinal);

            BeltaroCancelarNfseEnvio cancelamento = Amostras.Le<BeltaroCancelarNfseEnvio>("CancelarNfse");
            // A short number such as 1 passes through unchanged.
            Assert.Equal("1", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "202600000000042";
            Assert.Equal("42", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }

        [Theory]
        [InlineData("202600000000042", "42")]
        [InlineData("42", "42")]
        [InlineData("A42", "42")]
        [InlineData("", "0")]
        public void RetornaNumeroNfse(string daPrefeitura, string esperado)
        {
            Assert.Equal(esperado, plugin_embras_pindamonhangaba.retornaNumeroNfse(daPrefeitura));
        }

        [Fact]
        public void EnvioAbrasfLevaOCnaeDoComplementoDeCadaRpsSemCnae()
        {
            BeltaroEnviarLoteRpsEnvio envio = Amostras.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 3;
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps = Enumerable.Range(0, 3).Select(i => Amostras.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps").EnviarLoteRpsEnvio.LoteRps.ListaRps[0]).ToArray();
            // Only the third RPS carries its own CNAE. The complements below are matched to the
            // RPS by position.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[2].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = 6311900;
            envio.ComplementoServicos = new[] { 6209100, 6201501, 4751201 }.Select(cnae => new tcComplementoServico { Servico = new tcDadosServico { CodigoCnae = cnae } }).ToArray();
            // The first two take 6209100 and 6201501 from their complements, while the third keeps
            // its own 6311900 instead of 4751201.
            Assert.Equal(new[] { 6209100, 6201501, 6311900 }, Cnaes(envio));

            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "99888777000166";
            // With another CpfCnpj on the lot, the complement CNAEs are no longer used: the RPS
            // without their own CNAE get 0.
            Assert.Equal(new[] { 0, 0, 6311900 }, Cnaes(envio));
        }

        private int[] Cnaes(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Reads the CNAE of each RPS after the synchronous-lot conversion, in list order.
            return plugin.ConverteEnviarLoteRpsSincronoEnvio(envio).LoteRps.ListaRps.Select(r => r.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae).ToArray();
        }
    }
}
