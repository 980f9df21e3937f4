// Tipos do integrador Beltaro no layout ABRASF (http://www.abrasf.org.br/nfse.xsd), para o XmlSerializer.
// Somente os membros que os plug-ins usam.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Holds the namespace used by every XmlType and XmlRoot in this file, and also by
    /// Rotinas.OperacaoNaoImplementada for its error reply.
    /// </summary>
    internal static class Abrasf
    {
        /// <summary>
        /// This has to be a const, because attribute arguments must be compile-time constants; a
        /// static readonly field could not be used in the attributes below.
        /// </summary>
        public const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
    }

    //----------------------- Envios do integrador

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// The integrator wrapper nests the standard ABRASF envio as a child element, so the ABRASF
        /// part can be taken out unchanged.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// This serializes as a ComplementoServicos element with one ComplementoServico child per
        /// entry, each holding a Servico of the same tcDadosServico type the declaration uses. A
        /// null array leaves the element out.
        /// </summary>
        [XmlArrayItem("ComplementoServico")]
        public tcComplementoServico[] ComplementoServicos;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcComplementoServico
    {
        public tcDadosServico Servico;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        /// <summary>
        /// A null inner object leaves the root element empty.
        /// </summary>
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// The protocol is kept as a string, so leading zeros or letters from the prefeitura are
        /// kept exactly as sent.
        /// </summary>
        public string Protocolo;
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The element name is ConsultarNfseFaixaEnvio, matching the range query, even though the
        /// wrapper is called BeltaroConsultarNfseEnvio.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// Pagina is a string and is left out when null, which keeps the page request optional.
        /// </summary>
        public string Pagina;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcInfPedidoCancelamento
    {
        /// <summary>
        /// Because Id is written as an attribute, this element can be the target of an XMLDSig
        /// reference such as the "#" + Id that AssinadorXml.AssinaXML builds.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is a value type with no Specified flag, so it is always written; if
        /// never set, it goes out as 0.
        /// </summary>
        public sbyte CodigoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// CodigoMunicipio is always written, so a missing municipality code is sent as 0 rather
        /// than left out.
        /// </summary>
        public int CodigoMunicipio;
    }

    //----------------------- Lote e declaracao de prestacao de servico

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is a plain field, and the serializer does not derive it from the length of
        /// ListaRps, so whoever fills the object must keep the two in step.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// This produces a ListaRps element with one Rps child per entry, and each Rps wraps an
        /// InfDeclaracaoPrestacaoServico.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Cnpj and Cpf both map to string, so the serializer picks the element name from
        /// ItemElementName. For example, Item "12345678000199" with ItemElementName Cnpj gives
        /// &lt;Cnpj&gt;12345678000199&lt;/Cnpj&gt;. On reading, ItemElementName records which of
        /// the two appeared.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// Cnpj is the enum's zero value, so an unset choice is written as Cnpj.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this selector enum out of any exported schema; it exists only to
    /// drive the choice.
    /// </summary>
    [XmlType(Namespace = Abrasf.NAMESPACE, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// Competencia is a DateTime, so it is written as a full xs:dateTime with the time part,
        /// not as a bare date.
        /// </summary>
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// Under the XmlSerializer Name+Specified convention, RegimeEspecialTributacao is written
        /// only when this flag is true. OptanteSimplesNacional and IncentivoFiscal have no such
        /// flag and are always written.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    /// <summary>
    /// An instance serializes as an empty element; to leave the element out, keep the field null.
    /// </summary>
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcDadosIntermediario
    {
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcDadosConstrucaoCivil
    {
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// RpsSubstituido reuses the RPS identification type and is left out when null.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcDadosServico
    {
        /// <summary>
        /// Value-type members with a Specified partner are written only when that flag is true.
        /// CodigoMunicipio and ExigibilidadeISS have no flag and are always written, as 0 if unset.
        /// </summary>
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        /// <summary>
        /// CodigoPais is a string here, unlike the short in tcEndereco, so null leaves it out
        /// without needing a flag.
        /// </summary>
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos has no Specified flag and is always written. Every other amount below goes
        /// out only when its flag is set. Decimals are written with a point as the decimal
        /// separator, whatever the machine culture.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// Aliquota is a decimal whose value is written exactly as held; nothing here scales it.
        /// </summary>
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// CodigoMunicipio and CodigoPais in an address are optional through their Specified flags;
        /// without a flag set, a 0 would not be sent.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public short CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    //----------------------- Respostas ao integrador

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// This is a repeated choice: each Items[i] is written under the name in
        /// ItemsElementName[i], so both arrays must have the same length and order. A successful
        /// reply reads as NumeroLote, DataRecebimento and Protocolo, which is three items; an error
        /// reply reads as a single ListaMensagemRetorno item.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        /// <summary>
        /// This array runs parallel to Items and holds the element name of each item; the
        /// serializer needs it because NumeroLote and Protocolo are both strings.
        /// </summary>
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE, IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
        ListaMensagemRetorno,
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Situacao is always written and read as a number.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// The three element names map to three distinct types, so no choice identifier is needed,
        /// and the caller tells them apart by testing the runtime type of Item.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// XmlElement on an array repeats CompNfse directly under ListaNfse, with no extra wrapper
        /// element.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = Abrasf.NAMESPACE, IsNullable = false)]
    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarNfseFaixaResposta
    {
        /// <summary>
        /// A range query reply holds either the notes or the error messages, and the caller tests
        /// the type of Item to know which.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// Each MensagemRetorno sits directly under ListaMensagemRetorno, with no inner wrapper.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcMensagemRetornoLote
    {
        /// <summary>
        /// IdentificacaoRps ties each lot message to the RPS that caused it, which
        /// ListaMensagemRetorno does not do.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    //----------------------- NFS-e

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
        /// <summary>
        /// versao is read from an attribute on Nfse, not from a child element.
        /// </summary>
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcInfNfse
    {
        [XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        /// <summary>
        /// ValorCredito is read or written only when this flag is true; after deserialization, the
        /// flag shows whether the element was present.
        /// </summary>
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// The issued note embeds the same declaration type used in sending, so the returned data
        /// deserializes into the shape that was sent.
        /// </summary>
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// ValorLiquidoNfse has no Specified flag, so it is always written, as 0 if unset.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = Abrasf.NAMESPACE)]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}
