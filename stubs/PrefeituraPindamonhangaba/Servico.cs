// Substituto (stub) do web service NFS-e da Prefeitura de Pindamonhangaba: as quatro operacoes que o plug-in chama,
// com as NFS-e emitidas guardadas em memoria enquanto ele roda. Nao confere assinaturas.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace prefeitura_pindamonhangaba
{
    public static class Servico
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        private class Nfse
        {
            public int Numero;
            public string Prestador;
            public string Rps;
            public string CompNfse;
            public bool Cancelada;
        }

        private static readonly List<Nfse> notas = new List<Nfse>();
        private static int protocolos;

        public static string Responde(string operacao, XmlDocument dados)
        {
            switch (operacao)
            {
                case "RecepcionarLoteRpsSincrono":
                    return RecepcionaLote(dados.DocumentElement);
                case "ConsultarNfsePorRps":
                    return ConsultaPorRps(dados.DocumentElement);
                case "ConsultarNfsePorFaixa":
                    return ConsultaPorFaixa(dados.DocumentElement);
                case "CancelarNfse":
                    return Cancela(dados.DocumentElement);
            }
            // The ABRASF 2.02 interface also defines operations such as RecepcionarLoteRps and
            // ConsultarLoteRps, but this stub answers only the four cases above. Any other name
            // throws here, and Programa.Atende turns that into a SOAP fault with status 500.
            throw new ArgumentException("Operação desconhecida: " + operacao);
        }

        //----------------------- Emite uma NFS-e por RPS; recusa o lote inteiro se um RPS ja foi emitido para o prestador
        private static string RecepcionaLote(XmlElement envio)
        {
            XmlNodeList declaracoes = envio.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NAMESPACE);
            string recusados = "";
            foreach (XmlElement inf in declaracoes)
            {
                if (Busca(CpfCnpj(inf["Prestador", NAMESPACE]), Rps(inf)) != null)
                    recusados += Mensagem(inf.GetElementsByTagName("IdentificacaoRps", NAMESPACE)[0].OuterXml, "E10", "RPS já informado.", "Envie um RPS com outro número.");
            }
            if (recusados != "")
                return "<EnviarLoteRpsSincronoResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetornoLote>" + recusados + "</ListaMensagemRetornoLote></EnviarLoteRpsSincronoResposta>";

            string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string listaNfse = "";
            foreach (XmlElement inf in declaracoes)
            {
                Nfse nota = new Nfse();
                nota.Numero = notas.Count + 1;
                nota.Prestador = CpfCnpj(inf["Prestador", NAMESPACE]);
                nota.Rps = Rps(inf);

                decimal baseCalculo = Valor(inf, "ValorServicos") - Valor(inf, "ValorDeducoes") - Valor(inf, "DescontoIncondicionado");
                decimal valorIss = Math.Round(baseCalculo * Valor(inf, "Aliquota") / 100, 2);
                decimal valorLiquido = Valor(inf, "ValorServicos") - Valor(inf, "ValorPis") - Valor(inf, "ValorCofins") - Valor(inf, "ValorInss")
                    - Valor(inf, "ValorIr") - Valor(inf, "ValorCsll") - Valor(inf, "OutrasRetencoes") - (Texto(inf, "IssRetido") == "1" ? valorIss : 0)
                    - Valor(inf, "DescontoIncondicionado") - Valor(inf, "DescontoCondicionado");

                nota.CompNfse = "<CompNfse><Nfse versao=\"2.02\"><InfNfse Id=\"nfse" + nota.Numero + "\"><Numero>" + nota.Numero
                    + "</Numero><CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()
                    + "</CodigoVerificacao><DataEmissao>" + agora
                    + "</DataEmissao><ValoresNfse><BaseCalculo>" + Formata(baseCalculo)
                    + "</BaseCalculo><Aliquota>" + Formata(Valor(inf, "Aliquota"))
                    + "</Aliquota><ValorIss>" + Formata(valorIss)
                    + "</ValorIss><ValorLiquidoNfse>" + Formata(valorLiquido)
                    + "</ValorLiquidoNfse></ValoresNfse><PrestadorServico><IdentificacaoPrestador>" + inf["Prestador", NAMESPACE].InnerXml
                    + "</IdentificacaoPrestador></PrestadorServico><OrgaoGerador><CodigoMunicipio>3538006</CodigoMunicipio><Uf>SP</Uf></OrgaoGerador><DeclaracaoPrestacaoServico>" + inf.ParentNode.InnerXml
                    + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
                notas.Add(nota);
                listaNfse += nota.CompNfse;
            }

            protocolos++;
            return "<EnviarLoteRpsSincronoResposta xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + Texto(envio, "NumeroLote")
                + "</NumeroLote><DataRecebimento>" + agora + "</DataRecebimento><Protocolo>" + protocolos
                + "</Protocolo><ListaNfse>" + listaNfse + "</ListaNfse></EnviarLoteRpsSincronoResposta>";
        }

        //----------------------- A NFS-e emitida para o RPS do prestador
        private static string ConsultaPorRps(XmlElement envio)
        {
            Nfse nota = Busca(CpfCnpj(envio["Prestador", NAMESPACE]), Rps(envio));
            return "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">"
                + (nota != null ? nota.CompNfse : Lista(Mensagem("", "E11", "RPS não encontrado para o prestador.", "Confira o número, a série e o tipo do RPS.")))
                + "</ConsultarNfseRpsResposta>";
        }

        //----------------------- As NFS-e do prestador com numero na faixa
        private static string ConsultaPorFaixa(XmlElement envio)
        {
            string prestador = CpfCnpj(envio["Prestador", NAMESPACE]);
            int inicial = int.Parse(Texto(envio, "NumeroNfseInicial"));
            int final = Texto(envio, "NumeroNfseFinal") == null ? inicial : int.Parse(Texto(envio, "NumeroNfseFinal"));
            string lista = "";
            foreach (Nfse nota in notas)
            {
                if (nota.Prestador == prestador && nota.Numero >= inicial && nota.Numero <= final)
                    lista += nota.CompNfse;
            }
            return "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\">"
                + (lista != "" ? "<ListaNfse>" + lista + "</ListaNfse>" : Lista(Mensagem("", "E12", "Nenhuma NFS-e do prestador na faixa informada.", "Confira a faixa de números.")))
                + "</ConsultarNfseFaixaResposta>";
        }

        //----------------------- Cancela uma vez a NFS-e do prestador; a confirmacao traz o pedido recebido
        private static string Cancela(XmlElement envio)
        {
            XmlElement identificacao = (XmlElement)envio.GetElementsByTagName("IdentificacaoNfse", NAMESPACE)[0];
            string prestador = CpfCnpj(identificacao);
            int numero = int.Parse(Texto(identificacao, "Numero"));
            Nfse nota = notas.Find(n => n.Prestador == prestador && n.Numero == numero);
            string resposta;
            if (nota == null)
                resposta = Lista(Mensagem("", "E78", "NFS-e inexistente para o prestador.", "Confira o número da NFS-e."));
            else if (nota.Cancelada)
                resposta = Lista(Mensagem("", "E79", "NFS-e já cancelada.", "Nenhuma."));
            else
            {
                nota.Cancelada = true;
                resposta = "<RetCancelamento><NfseCancelamento versao=\"2.02\"><Confirmacao>" + envio.GetElementsByTagName("Pedido", NAMESPACE)[0].OuterXml
                    + "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            }
            return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\">" + resposta + "</CancelarNfseResposta>";
        }

        //----------------------- Auxiliares
        private static Nfse Busca(string prestador, string rps)
        {
            return notas.Find(n => n.Prestador == prestador && n.Rps == rps);
        }

        private static string CpfCnpj(XmlElement pai)
        {
            return pai.GetElementsByTagName("CpfCnpj", NAMESPACE)[0].FirstChild.InnerText;
        }

        private static string Rps(XmlElement pai)
        {
            XmlElement identificacao = (XmlElement)pai.GetElementsByTagName("IdentificacaoRps", NAMESPACE)[0];
            return Texto(identificacao, "Numero") + "/" + Texto(identificacao, "Serie") + "/" + Texto(identificacao, "Tipo");
        }

        private static string Texto(XmlElement pai, string nome)
        {
            XmlNodeList nos = pai.GetElementsByTagName(nome, NAMESPACE);
            return nos.Count > 0 ? nos[0].InnerText : null;
        }

        private static decimal Valor(XmlElement pai, string nome)
        {
            string texto = Texto(pai, nome);
            return texto == null ? 0 : decimal.Parse(texto, CultureInfo.InvariantCulture);
        }

        private static string Formata(decimal valor)
        {
            return valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Mensagem(string identificacaoRps, string codigo, string mensagem, string correcao)
        {
            return "<MensagemRetorno>" + identificacaoRps + "<Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
        }

        private static string Lista(string mensagens)
        {
            return "<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>";
        }
    }
}
