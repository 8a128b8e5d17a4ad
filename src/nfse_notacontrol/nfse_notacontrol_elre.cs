/*
 * Maps the city's send request for XmlSerializer. EnviarLoteRpsEnvio holds one tcLoteRps, whose
 * ListaRps carries tcRps entries; each entry wraps a tcInfRps with service, provider and taker
 * data. Optional value fields are paired with a bool ...Specified field that decides whether the
 * element is written. The id attributes are lowercase, the spelling that
 * SignedXmlPorId.GetIdElement compares. These classes share names with the host's types and with
 * the other city namespaces, but they are distinct types, so values move between them only field
 * by field.
 */
using System;
using System.Xml.Serialization;

// elre: the city's batch send request.
namespace nfse_notacontrol_elre.xsd
{
    /// <summary>
    /// Member names must equal the element names Cnpj and Cpf, because XmlSerializer writes the
    /// chosen member's name as the element.
    /// </summary>
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int Cidade;
        /// <summary>
        /// Cidade is an int, so it cannot be null to mark it as absent; it is written only when
        /// CidadeSpecified is true.
        /// </summary>
        [XmlIgnore] public bool CidadeSpecified;
        public string Estado;
        public string Cep;
        /// <summary>
        /// Cep is a string, yet it is still gated: even a non-null Cep is omitted unless
        /// CepSpecified is true.
        /// </summary>
        [XmlIgnore] public bool CepSpecified;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// Has no members, so a non-null instance is written as an empty element and a null one is left
    /// out.
    /// </summary>
    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos has no Specified flag, so it is always written, as 0 when never assigned.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        /// <summary>
        /// Every ...Specified flag starts false, and its amount stays out of the XML until the flag
        /// is set. For example, ValorPis = 12.50 with ValorPisSpecified left false yields no
        /// ValorPis element.
        /// </summary>
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        /// <summary>
        /// IssRetido has no flag and is always written; as an sbyte it holds only -128 to 127.
        /// </summary>
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore] public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore] public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// Always written, as 0 when unset, because this int has no Specified flag.
        /// </summary>
        public int MunicipioPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// Always written; XmlSerializer emits a DateTime as an xsd:dateTime that includes the time
        /// of day.
        /// </summary>
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        /// <summary>
        /// Lowercase id is the attribute SignedXmlPorId.GetIdElement compares, so an AssinaXML call
        /// with idAttribute "id" gets a Reference that resolves to this element.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Written exactly as set; nothing in the type derives it from ListaRps.Length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Serialized as a ListaRps wrapper with one Rps child per array entry; a null array leaves
        /// out the wrapper.
        /// </summary>
        [XmlArrayItem("Rps")] public tcRps[] ListaRps;
        /// <summary>
        /// Same lowercase id spelling as tcInfRps, so the lookup in SignedXmlPorId also finds the
        /// batch element.
        /// </summary>
        [XmlAttribute] public string id;
    }
}
