/*
 * Classes for XmlSerializer that describe a cancel request document rooted at CancelarNfseEnvio,
 * which nests Pedido, InfPedidoCancelamento and IdentificacaoNfse. These types share their names
 * with types in the other nfse namespaces but are distinct CLR types, so values have to be copied
 * field by field between them.
 */
using System.Xml.Serialization;

// cane: the city's cancel request.
namespace nfse_notacontrol_cane.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// This value type has no matching Specified flag, so it is always emitted; an unset value
        /// is written as 0.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }
}
