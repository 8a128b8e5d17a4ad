/*
 * Classes for the query of a single NFS-e by number: ConsultarNfseEnvio holds the provider
 * identification and NumeroNfse as a string.
 */
using System.Xml.Serialization;

// cnfe: the city's query of an NFS-e by number.
namespace nfse_notacontrol_cnfe.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_envio.xsd", IsNullable = false)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string NumeroNfse;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// The tag comes from ItemElementName, not from Item's text. With the selector left at its
        /// default, the value is written as Cnpj even if it holds a CPF.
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
        /// <summary>
        /// A null InscricaoMunicipal is omitted from the written XML.
        /// </summary>
        public string InscricaoMunicipal;
    }
}
