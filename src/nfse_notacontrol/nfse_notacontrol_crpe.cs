/*
 * Classes for the request that looks up an NFS-e through its RPS. The ConsultarNfseRpsEnvio root
 * holds IdentificacaoRps, made of Numero, Serie and Tipo, and the Prestador identification.
 */
using System.Xml.Serialization;

// crpe: the city's query of an NFS-e by its RPS.
namespace nfse_notacontrol_crpe.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_rps_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_rps_envio.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName picks the tag: Cpf with Item 123 writes a Cpf element holding 123, and
        /// Cnpj writes a Cnpj element.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        /// <summary>
        /// Always written as a number, 0 when unset; a value read outside -128 to 127 makes
        /// deserialization fail.
        /// </summary>
        public sbyte Tipo;
    }
}
