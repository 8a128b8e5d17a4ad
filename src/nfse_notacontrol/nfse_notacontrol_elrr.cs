/*
 * Gives XmlSerializer the shape of that reply. The root holds an ordered mix of DataRecebimento,
 * ListaMensagemRetorno, NumeroLote and Protocolo elements, each kept as one entry of Items.
 */
using System;
using System.Xml.Serialization;

// elrr: the city's reply to a batch send.
namespace nfse_notacontrol_elrr.xsd
{
    public enum ItemChoiceType { Cnpj, Cpf }

    public enum ItemsChoiceType { DataRecebimento, ListaMensagemRetorno, NumeroLote, Protocolo }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_resposta.xsd")]
    public class EnviarLoteRpsRespostaListaMensagemRetorno
    {
        /// <summary>
        /// XmlElement on the array makes each MensagemRetorno a direct child of
        /// ListaMensagemRetorno, with no extra wrapper.
        /// </summary>
        [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_resposta.xsd")]
    [XmlRoot(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_resposta.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(EnviarLoteRpsRespostaListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        /// <summary>
        /// Runs parallel to Items: entry i names the element that Items[i] came from, so a DateTime
        /// at index i pairs with DataRecebimento. To read the protocol, find the index holding
        /// Protocolo and cast Items at that index to string.
        /// </summary>
        [XmlIgnore] public ItemsChoiceType[] ItemsElementName;
    }

    [XmlType(Namespace = "http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}
