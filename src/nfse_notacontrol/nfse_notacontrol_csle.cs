/*
 * Gives XmlSerializer the request shape: a Prestador, made of CpfCnpj and InscricaoMunicipal, plus
 * the batch's Protocolo string. The root element is in the service namespace, and the nested tc
 * types carry the shared complex-types namespace.
 */
using System.Xml.Serialization;

// csle: the city's batch status query.
namespace nfse_notacontrol_csle.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_situacao_lote_rps_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_situacao_lote_rps_envio.xsd", IsNullable = false)]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Item is written as Cnpj or Cpf according to ItemElementName. That enum field defaults to
        /// Cnpj, its first value, so a CPF is only written as Cpf once the field is set to Cpf.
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
}
