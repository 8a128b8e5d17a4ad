/*
 * Classes for the batch-query request: the ConsultarLoteRpsEnvio root holds the provider's
 * identification and the Protocolo string of the batch.
 */
using System.Xml.Serialization;

// clre: the city's batch query.
namespace nfse_notacontrol_clre.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_lote_rps_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_lote_rps_envio.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// The element is written as Cpf or Cnpj according to ItemElementName; for example, Cpf
        /// with Item 123 gives a Cpf element with the text 123.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// XmlIgnore keeps the selector out of the XML; its default, Cnpj, applies when it is never
        /// set.
        /// </summary>
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }
}
