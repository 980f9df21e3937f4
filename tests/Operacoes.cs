/*
 * Runs each plug-in operation as the integrator would, against the municipal HTTP service that
 * `prefeitura_pindamonhangaba.Programa` starts on a free loopback port. xUnit builds `Prefeitura`
 * once for the class through `IClassFixture`, and its `Url` reaches every test instance through
 * the constructor. Tests load samples with `Le`, set fresh RPS numbers from the static `ultimoRps`
 * counter so the service treats each one as new, and pass `url` and `Certificado` to the plug-in.
 * Every reply lands in the shared `resposta` field by `ref`, and `Texto` and `Raiz` read it, so
 * assertions always see the most recent call.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using nfsetipos;
using Xunit;
using static testes.Amostras;

namespace testes
{
    //----------------------- O substituto do web service de Pindamonhangaba, numa porta livre desta maquina
    public class Prefeitura
    {
        /// <summary>
        /// Base address built from the chosen port; it is handed unchanged to every plug-in call.
        /// </summary>
        public readonly string Url;

        public Prefeitura()
        {
            // Port 0 makes the system pick a free port. The listener is stopped right after
            // reading the number, so the service can bind that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string porta = ((IPEndPoint)livre.LocalEndpoint).Port.ToString();
            livre.Stop();
            HttpListener ouvinte = prefeitura_pindamonhangaba.Programa.Inicia(porta);
            // `Atende` runs on a background thread so that it does not keep the test process alive
            // after the run.
            new Thread(() => prefeitura_pindamonhangaba.Programa.Atende(ouvinte)) { IsBackground = true }.Start();
            Url = "http://localhost:" + porta + "/";
        }
    }

    //----------------------- Um teste por operacao do IPluginSolucao, como o integrador chama o plug-in
    public class Operacoes : IClassFixture<Prefeitura>
    {
        /// <summary>
        /// Static because xUnit creates a new instance for each test, so numbers keep rising across
        /// every test in the class. Pre-increment makes the first RPS 1001.
        /// </summary>
        private static int ultimoRps = 1000;
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_embras_pindamonhangaba();
        private readonly string url;
        /// <summary>
        /// Receives each reply by `ref`. The helpers return it, and tests also read it directly
        /// afterwards.
        /// </summary>
        private string resposta = "";

        public Operacoes(Prefeitura prefeitura)
        {
            url = prefeitura.Url;
        }

        private string EnviaLote(string numeroRps)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            // Only the first RPS of the sample lot gets the new number, and the rest of the sample
            // is kept.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = numeroRps;
            plugin.BeltaroEnviarLoteRps(envio, url, Certificado, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string numeroRps)
        {
            BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps;
            plugin.BeltaroConsultarNfseRps(envio, url, Certificado, ref resposta);
            return resposta;
        }

        //----------------------- Envia um RPS novo e devolve o numero da NFS-e emitida
        private string Emite()
        {
            // Sends the lot and then queries by that same RPS. `resposta` is left holding the
            // query reply, which some callers assert on.
            string numeroRps = (++ultimoRps).ToString();
            EnviaLote(numeroRps);
            return Texto(ConsultaRps(numeroRps), "Numero");
        }

        [Fact]
        public void VersaoERetornaURLs()
        {
            string producao = "", homologacao = "";
            plugin.Versao(ref resposta);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The plug-in reports its version as the text "3".
            Assert.Equal("3", resposta);
            Assert.StartsWith("https://siapegov.pindamonhangaba.sp.gov.br/pmpinda/", producao);
            Assert.StartsWith("https://siapegov.pindamonhangaba.sp.gov.br/pmpinda_homologacao/", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsDevolveOProtocoloEDepoisRecusaOMesmoRps()
        {
            string numeroRps = (++ultimoRps).ToString();
            EnviaLote(numeroRps);
            Assert.Equal("1", Texto(resposta, "NumeroLote"));
            Assert.NotNull(Texto(resposta, "DataRecebimento"));
            // The service builds the protocol from "A." plus the RPS number, for example A.1001
            // for RPS 1001.
            Assert.Equal("A." + numeroRps, Texto(resposta, "Protocolo"));

            // Resending an RPS number already used gives error E10 and no protocol, under the same
            // root element.
            EnviaLote(numeroRps);
            Assert.Equal("EnviarLoteRpsResposta", Raiz(resposta));
            Assert.Equal("E10", Texto(resposta, "Codigo"));
            Assert.Null(Texto(resposta, "Protocolo"));

            BeltaroEnviarLoteRpsEnvio doisRps = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            doisRps.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
            // The second RPS comes from a fresh sample load, so it is a separate object. Reusing
            // `ListaRps[0]` would make the loop below give both entries the same number.
            doisRps.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { doisRps.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps").EnviarLoteRpsEnvio.LoteRps.ListaRps[0] };
            // Duplicates the complement so the complement list matches the two RPS.
            doisRps.ComplementoServicos = new[] { doisRps.ComplementoServicos[0], doisRps.ComplementoServicos[0] };
            foreach (tcDeclaracaoPrestacaoServico rps in doisRps.EnviarLoteRpsEnvio.LoteRps.ListaRps)
                rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
            plugin.BeltaroEnviarLoteRps(doisRps, url, Certificado, ref resposta);
            // The protocol follows the first RPS of the lot (`ultimoRps - 1`), and querying the
            // last RPS shows that the second note was issued too.
            Assert.Equal("A." + (ultimoRps - 1), Texto(resposta, "Protocolo"));
            Assert.NotNull(Texto(ConsultaRps(ultimoRps.ToString()), "CodigoVerificacao"));
        }

        [Fact]
        public void EnviarLoteRpsSincronoNaoEstaImplementado()
        {
            // The plug-in answers with a reply under the synchronous root and a message saying the
            // operation is not implemented.
            plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps"), url, Certificado, 3, 1, ref resposta);
            Assert.Equal("EnviarLoteRpsSincronoResposta", Raiz(resposta));
            Assert.Equal("Operação EnviarLoteRpsSincrono não implementada no integrador.", Texto(resposta, "Mensagem"));
        }

        [Fact]
        public void ConsultarLoteRpsPeloProtocolo()
        {
            string numeroRps = (++ultimoRps).ToString();
            EnviaLote(numeroRps);
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // Uses the protocol format asserted in the test above to query the lot just sent.
            envio.ConsultarLoteRpsEnvio.Protocolo = "A." + numeroRps;
            plugin.BeltaroConsultarLoteRps(envio, url, Certificado, ref resposta);
            Assert.Equal("ConsultarLoteRpsResposta", Raiz(resposta));
            // Situacao 4 marks a processed lot. The RPS identification is expected as number,
            // series A and type 1 run together, such as 1005A1.
            Assert.Equal("4", Texto(resposta, "Situacao"));
            Assert.Equal(numeroRps + "A1", Texto(resposta, "IdentificacaoRps"));
            Assert.NotNull(Texto(resposta, "CodigoVerificacao"));

            // An unknown protocol gives Situacao 3 with error E11.
            envio.ConsultarLoteRpsEnvio.Protocolo = "A.999999";
            plugin.BeltaroConsultarLoteRps(envio, url, Certificado, ref resposta);
            Assert.Equal("3", Texto(resposta, "Situacao"));
            Assert.Equal("E11", Texto(resposta, "Codigo"));
        }

        [Fact]
        public void ConsultarNfseRpsDevolveANfseEmitida()
        {
            string numero = Emite();
            // `Emite` ends with the RPS query, so `resposta` still holds that reply here.
            Assert.Equal("ConsultarNfseRpsResposta", Raiz(resposta));
            Assert.True(int.Parse(numero) > 0);
            // Nothing else in this test raises the counter, so `ultimoRps` is still the RPS that
            // `Emite` used.
            Assert.Equal(ultimoRps + "A1", Texto(resposta, "IdentificacaoRps"));
            Assert.NotNull(Texto(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void ConsultarNfseDevolveANfseDaFaixaComSeusValores()
        {
            string numero = Emite();
            BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps");
            tcInfDeclaracaoPrestacaoServico semCpfCnpjNemCep = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            semCpfCnpjNemCep.Rps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
            // The second RPS has no taker identification and no CEP, so the range query must still
            // return a note that lacks them.
            semCpfCnpjNemCep.Tomador.IdentificacaoTomador = null;
            semCpfCnpjNemCep.Tomador.Endereco.Cep = null;
            plugin.BeltaroEnviarLoteRps(lote, url, Certificado, ref resposta);
            string segunda = Texto(ConsultaRps(ultimoRps.ToString()), "Numero");
            BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse");
            // The range runs from the first note to the second, so exactly two notes are expected,
            // with the second in position 1.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = segunda;
            plugin.BeltaroConsultarNfse(envio, url, Certificado, ref resposta);
            System.Xml.XmlNodeList notas = Documento(resposta).GetElementsByTagName("InfNfse", "*");
            Assert.Equal(2, notas.Count);
            Assert.Equal(segunda, notas[1]["Numero"].InnerText);
            // The first note must carry the sample's amounts: base 900.00, ISS 18.00, net 963.50
            // and its CNAE.
            Assert.Equal(numero, Texto(resposta, "Numero"));
            Assert.Equal("900.00", Texto(resposta, "BaseCalculo"));
            Assert.Equal("18.00", Texto(resposta, "ValorIss"));
            Assert.Equal("963.50", Texto(resposta, "ValorLiquidoNfse"));
            Assert.Equal("6209100", Texto(resposta, "CodigoCnae"));

            // A reply with an empty list is converted directly, with no service call, and must
            // give an empty `CompNfse` rather than null.
            nfse_embras.ConsultarNfseFaixaResposta listaVazia = new nfse_embras.ConsultarNfseFaixaResposta { Item = new nfse_embras.ConsultarNfseFaixaRespostaListaNfse() };
            Assert.Empty(((ConsultarNfseFaixaRespostaListaNfse)new plugins.plugin_embras_pindamonhangaba().ConverteConsultarNfseResposta(listaVazia).Item).CompNfse);
        }

        [Fact]
        public void CancelarNfseConfirmaUmaVez()
        {
            BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("CancelarNfse");
            // Cancels a note issued just now, so the number is known to exist.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Emite();
            plugin.BeltaroCancelarNfse(envio, url, Certificado, ref resposta);
            Assert.Equal(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero, Texto(resposta, "Numero"));
            // A successful cancellation echoes the note number, with cancellation code 1 and a
            // timestamp.
            Assert.Equal("1", Texto(resposta, "CodigoCancelamento"));
            Assert.NotNull(Texto(resposta, "DataHora"));

            // Cancelling the same note again gives error E79.
            plugin.BeltaroCancelarNfse(envio, url, Certificado, ref resposta);
            Assert.Equal("E79", Texto(resposta, "Codigo"));
        }

        [Fact]
        public void ConversoesDoLoteAssincrono()
        {
            // From here on, the conversions are checked on their own, without the service.
            plugins.plugin_embras_pindamonhangaba conversor = new plugins.plugin_embras_pindamonhangaba();
            nfse_embras.tcLoteRps lote = conversor.ConverteEnviarLoteRpsEnvio(Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps")).LoteRps;
            // Id, version and count are joined to check them in one assertion. The sample gives
            // lote1, 2.02 and 1.
            Assert.Equal("lote1 2.02 1", lote.Id + " " + lote.versao + " " + lote.QuantidadeRps);
            Assert.Equal("101", lote.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            // The municipality of incidence is converted to a number.
            Assert.Equal(3538006, lote.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia);
            Assert.Equal("44555666000199", lote.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item);

            BeltaroConsultarLoteRpsEnvio consulta = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps");
            // The integrator's query sample converts to protocol A.101.
            Assert.Equal("A.101", conversor.ConverteConsultarLoteRpsEnvio(consulta).Protocolo);

            nfse_embras.ConsultarLoteRpsResposta respostaLote = new nfse_embras.ConsultarLoteRpsResposta();
            respostaLote.Situacao = 4;
            respostaLote.Item = new nfse_embras.ConsultarLoteRpsRespostaListaNfse { CompNfse = new[] { new nfse_embras.tcCompNfse { Nfse = new nfse_embras.tcNfse {
                InfNfse = new nfse_embras.tcInfNfse { Numero = "7", CodigoVerificacao = "ABC123", PrestadorServico = new nfse_embras.tcDadosPrestador() } } },
                new nfse_embras.tcCompNfse { Nfse = new nfse_embras.tcNfse {
                InfNfse = new nfse_embras.tcInfNfse { Numero = "8", CodigoVerificacao = "DEF456", PrestadorServico = new nfse_embras.tcDadosPrestador() } } } } };
            // The second argument is passed as null here. The two notes must come back in order,
            // with their verification codes.
            ConsultarLoteRpsResposta convertida = conversor.ConverteConsultarLoteRpsResposta(respostaLote, null);
            Assert.Equal(4, convertida.Situacao);
            Assert.Equal("ABC123", ((ConsultarLoteRpsRespostaListaNfse)convertida.Item).CompNfse[0].Nfse.InfNfse.CodigoVerificacao);
            Assert.Equal("DEF456", ((ConsultarLoteRpsRespostaListaNfse)convertida.Item).CompNfse[1].Nfse.InfNfse.CodigoVerificacao);
            ((nfse_embras.ConsultarLoteRpsRespostaListaNfse)respostaLote.Item).CompNfse = null;
            Assert.Empty(((ConsultarLoteRpsRespostaListaNfse)conversor.ConverteConsultarLoteRpsResposta(respostaLote, null).Item).CompNfse);
            respostaLote.Situacao = 0;
            // An error reply with only messages passes its codes through, here E4.
            respostaLote.Item = new nfse_embras.ListaMensagemRetorno { MensagemRetorno = new[] { new nfse_embras.tcMensagemRetorno { Codigo = "E4", Mensagem = "Lote não encontrado.", Correcao = "Confira o protocolo." } } };
            Assert.Equal("E4", ((ListaMensagemRetorno)conversor.ConverteConsultarLoteRpsResposta(respostaLote, null).Item).MensagemRetorno[0].Codigo);

            // The raw-XML variant takes the integrator's query as context. A date-only DataEmissao
            // comes back with a midnight time part added.
            string processado = conversor.ConverteConsultarLoteRpsRespostaOrig("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>"
                + "<Numero>7</Numero><CodigoVerificacao>ABC123</CodigoVerificacao><DataEmissao>2026-12-10</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps>"
                + "<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>", consulta);
            Assert.Equal("4", Texto(processado, "Situacao"));
            Assert.Equal("2026-12-10T00:00:00", Texto(processado, "DataEmissao"));

            // A reply with only the E92 message and no Situacao is mapped to Situacao 2.
            string emProcessamento = conversor.ConverteConsultarLoteRpsRespostaOrig("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>E92</Codigo><Mensagem>Lote em processamento.</Mensagem><Correcao>Aguarde.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", consulta);
            Assert.Equal("2", Texto(emProcessamento, "Situacao"));
        }
    }
}
