/*
 * Classes that XmlSerializer fills from the reply to a query by NFS-e number. The
 * ConsultarNfseResposta root carries either a ListaNfse with its CompNfse entries or a
 * ListaMensagemRetorno with return messages. Each CompNfse leads through Nfse to InfNfse, which
 * holds the note's full data. These are distinct CLR types from the same-named ones in the other
 * reply namespaces, so objects can't be passed across without copying.
 */
using System;
using System.Xml.Serialization;

// cnfr: the city's reply to a query by number.
namespace nfse_notacontrol_cnfr.xsd
{
    /// <summary>
    /// XmlChoiceIdentifier matches these member names to element tags, so renaming one breaks the
    /// mapping.
    /// </summary>
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_resposta.xsd")]
    public class ConsultarNfseRespostaListaNfse
    {
        /// <summary>
        /// Filled from the CompNfse elements that sit directly in ListaNfse, one per entry.
        /// </summary>
        [XmlElement("CompNfse")] public tcCompNfse[] CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_resposta.xsd")]
    public class ConsultarNfseRespostaListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_resposta.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_resposta.xsd", IsNullable = false)]
    public class ConsultarNfseResposta
    {
        /// <summary>
        /// Whichever element the reply contains decides Item's runtime type; with neither, Item is
        /// null.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ConsultarNfseRespostaListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// The reader sets this to match the tag it found, Cpf or Cnpj. When writing, an unset
        /// value defaults to Cnpj, the enum's first member.
        /// </summary>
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
        /// This follows the XmlSerializer Specified convention: writing omits Cidade while the flag
        /// is false, and reading turns it true when Cidade is present.
        /// </summary>
        [XmlIgnore] public bool CidadeSpecified;
        public string Estado;
        /// <summary>
        /// Without a Specified partner, this int is always emitted, as 0 if never assigned.
        /// </summary>
        public int Cep;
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
        /// <summary>
        /// Read as an sbyte, so text outside -128 to 127 makes Deserialize throw.
        /// </summary>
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

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        /// <summary>
        /// Always written; a missing element reads as 0.
        /// </summary>
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcValores
    {
        /// <summary>
        /// Parsed with invariant rules, with a dot as the decimal separator, whatever the machine's
        /// culture.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorPis;
        /// <summary>
        /// ValorPis and the other taxes that follow are written only while their flag is true;
        /// ValorServicos and IssRetido have no flag and are always written.
        /// </summary>
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public sbyte IssRetido;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        /// <summary>
        /// Tells an absent CodigoCnae apart from a CodigoCnae sent as 0.
        /// </summary>
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int MunicipioPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// Must hold xs:dateTime text, or reading fails. If the element is absent, the field keeps
        /// DateTime.MinValue, and it is always written out.
        /// </summary>
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public string Competencia;
        public string NfseSubstituida;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// Taken from the id attribute of InfNfse rather than from a child element.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcMensagemRetorno
    {
        /// <summary>
        /// Each string stays null when its element is missing from the message.
        /// </summary>
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}
