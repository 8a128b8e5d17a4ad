/*
 * Runs each plug-in job once through Plugin: version, URLs, batch send, synchronous send, lot, RPS
 * and NFS-e queries, and cancellation with and without a motive. Tests that need an issued NFS-e
 * first call Emite, then query or cancel by the number it returns. Several also use Arquivado to
 * check that the answer was archived under that number. Sends made with a certificate count the
 * xmldsig Signature elements in the logged signed envelope.
 */
using nfsetipos;
using System.IO;
using Xunit;

namespace plugin_notacontrol.Tests
{
    /// <summary>
    /// Each job once, through IPluginSolucao, against the stand-in.
    /// </summary>
    public class TrabalhosTests : Apoio
    {
        [Fact]
        public void Versao()
        {
            string versao = "";
            Plugin.Versao(ref versao);
            Assert.Equal("13", versao);
        }

        [Fact]
        public void RetornaURLs()
        {
            string producao = "", homologacao = "";
            Plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("http://www.issnetonline.com.br/webserviceabrasf/MUNICIPIO/servicos.asmx", producao);
            Assert.Equal("http://www.issnetonline.com.br/webserviceabrasf/homologacao/servicos.asmx", homologacao);
        }

        [Fact]
        public void EnviarLoteRps()
        {
            // The answer items come in the order NumeroLote, DataRecebimento, Protocolo, and a
            // two-RPS batch goes out with three signatures.
            EnviarLoteRpsResposta resposta = Le<EnviarLoteRpsResposta>(Envia(Lote(2), Certificado()));

            Assert.Equal(new[] { ItemsChoiceType3.NumeroLote, ItemsChoiceType3.DataRecebimento, ItemsChoiceType3.Protocolo }, resposta.ItemsElementName);
            Assert.Equal("1", resposta.Items[0]);
            Assert.Equal(3, UltimoEnvio("ENVIO assinado").GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Count);
        }

        [Fact]
        public void EnviarLoteRpsSincrono()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            string resposta = "";
            // The synchronous call sends and then queries in one step, so the reply is already a
            // lot query, with Situacao 4 and the RPS that was sent.
            Plugin.BeltaroEnviarLoteRpsSincrono(envio, Url, null, 3, 0, ref resposta);

            ConsultarLoteRpsResposta consulta = Le<ConsultarLoteRpsResposta>(resposta);
            Assert.Equal(4, consulta.Situacao);
            Assert.Equal(Rps(envio, 0).Rps.IdentificacaoRps.Numero, ((ConsultarLoteRpsRespostaListaNfse)consulta.Item).CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            string protocolo = Protocolo(Envia(Lote(1)));

            ConsultarLoteRpsResposta resposta = ConsultaLote(protocolo);

            Assert.Equal(4, resposta.Situacao);
            tcInfNfse nfse = ((ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse;
            Assert.Equal("Licenciamento de programa", nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Discriminacao);
            Assert.Contains("<Numero>" + nfse.Numero + "</Numero>", Arquivado(nfse.Numero + "_consulta.xml"));
        }

        [Fact]
        public void ConsultarNfseRps()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            string numero = Emite(envio);
            // The archived file is deleted first, so the check below proves that the RPS query
            // wrote it anew.
            File.Delete(Path.Combine(Pasta, "XmlPrefeitura", CNPJ, numero + "_consulta.xml"));

            tcCompNfse nfse = (tcCompNfse)ConsultaRps(Rps(envio, 0).Rps.IdentificacaoRps.Numero).Item;

            Assert.Equal(numero, nfse.Nfse.InfNfse.Numero);
            Assert.Equal(CNPJ, nfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item);
            Assert.Contains("ConsultarNfseRpsResposta", Arquivado(numero + "_consulta.xml"));
        }

        [Fact]
        public void ConsultarNfse()
        {
            string numero = Emite(Lote(1));

            ConsultarNfseFaixaResposta resposta = ConsultaNfse(numero);

            tcInfNfse nfse = ((ConsultarNfseFaixaRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse;
            Assert.Equal(numero, nfse.Numero);
            Assert.Equal(1000m, nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos);
            Assert.Contains("ConsultarNfseResposta", Arquivado(numero + "_consulta.xml"));
        }

        [Fact]
        public void CancelarNfse()
        {
            string numero = Emite(Lote(1));

            // Cancelling with a certificate puts a single signature in the request and archives a
            // success flag.
            CancelarNfseResposta resposta = Cancela(numero, "p", Certificado());

            tcConfirmacaoCancelamento confirmacao = ((RetCancelamento)resposta.Item).NfseCancelamento[0].Confirmacao;
            Assert.Equal(numero, confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Contains("<Sucesso>true</Sucesso>", Arquivado(numero + "_cancelamento.xml"));
            Assert.Equal(1, UltimoEnvio("ENVIO assinado").GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Count);
        }

        [Fact]
        public void CancelarNfseComMotivo()
        {
            string numero = Emite(Lote(1));
            // The motive is set after issuing, and it reaches the cancellation request in lower
            // case.
            Complementos("<MotivoCancelamento>Erro de Digitação</MotivoCancelamento>");

            CancelarNfseResposta resposta = Cancela(numero);

            Assert.IsType<RetCancelamento>(resposta.Item);
            Assert.Equal(new[] { "erro de digitação" }, Valores(UltimoEnvio("ENVIO assinado"), "MotivoCancelamentoNfse"));
            Assert.Contains("<Sucesso>true</Sucesso>", Arquivado(numero + "_cancelamento.xml"));
        }
    }
}
