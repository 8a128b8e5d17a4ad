using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace nfsecomum
{
    public static class Rotinas
    {
        /// <summary>
        /// The standard batch query reply for a batch that is not processed yet: Situacao 2 and
        /// one message, as UTF-8 XML text.
        /// </summary>
        public static string LoteNaoProcessado()
        {
            nfsetipos.ConsultarLoteRpsResposta resposta = new nfsetipos.ConsultarLoteRpsResposta();
            resposta.Situacao = 2;
            nfsetipos.ListaMensagemRetorno lista = new nfsetipos.ListaMensagemRetorno();
            lista.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
            lista.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
            lista.MensagemRetorno[0].Codigo = "A02";
            lista.MensagemRetorno[0].Mensagem = "Lote ainda não processado.";
            lista.MensagemRetorno[0].Correcao = "Consulte o lote novamente mais tarde.";
            resposta.Item = lista;

            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta)).Serialize(stream, resposta);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
