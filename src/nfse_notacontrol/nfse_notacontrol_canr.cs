/*
 * Classes that XmlSerializer fills from the city's reply to a cancel. The CancelarNfseResposta
 * root carries either a Cancelamento or a ListaMensagemRetorno of return messages. A
 * Cancelamento's Confirmacao echoes the Pedido and adds the confirmation data. Callers tell the
 * two cases apart by the runtime type of Item.
 */
using System.Xml.Serialization;

// canr: the city's reply to a cancel.
namespace nfse_notacontrol_canr.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_resposta.xsd")]
    public class CancelarNfseRespostaListaMensagemRetorno
    {
        /// <summary>
        /// Repeated MensagemRetorno elements sit directly inside ListaMensagemRetorno, one array
        /// entry each, with no extra wrapper element.
        /// </summary>
        [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_resposta.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_resposta.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// The element name that is read picks the type stored in Item; if neither element appears,
        /// Item stays null.
        /// </summary>
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(CancelarNfseRespostaListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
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

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcInfConfirmacaoCancelamento
    {
        /// <summary>
        /// Each Sucesso becomes a bool and each DataHora a string in Items, in document order.
        /// DataHora is kept as text and is not parsed. Sucesso must read as an xs:boolean such as
        /// true, false, 1 or 0.
        /// </summary>
        [XmlElement("Sucesso", typeof(bool))]
        [XmlElement("DataHora", typeof(string))]
        public object[] Items;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public tcInfConfirmacaoCancelamento InfConfirmacaoCancelamento;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}
