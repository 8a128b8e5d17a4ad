/*
 * Checks the rules the plug-in applies to a batch before it leaves, and to the answers that come
 * back. The rules covered are nature of operation, ISS values, point removal, test-environment
 * codes, absent or foreign takers, synchronous repeats, answer conversion and query archiving.
 * Most tests build a batch with Lote and Rps and change one field or set an option through
 * Complementos. They then send it through EnviaLido and assert on element values of the signed XML
 * with Valores. In each test the Complementos call comes before the send whose result it must
 * change.
 */
using nfsetipos;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Xunit;

namespace plugin_notacontrol.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on. The batch sent is read back
    /// from the plug-in's log, as it went to the city.
    /// </summary>
    public class RegrasTests : Apoio
    {
        /// <summary>
        /// Sends the batch, then returns the document logged as "ENVIO assinado", so assertions see
        /// the XML as signed rather than the object that was built.
        /// </summary>
        private static XmlDocument EnviaLido(BeltaroEnviarLoteRpsEnvio envio)
        {
            Envia(envio);
            return UltimoEnvio("ENVIO assinado");
        }

        [Fact]
        public void NaturezaOperacaoPelaExigibilidadeSimplesCidadeEServicoForaLC()
        {
            // Four RPS, one case each: ExigibilidadeISS 3 gives nature 3, the other municipality
            // code gives 2, and ExigibilidadeISS 5 gives 1. The fourth combines exigibility 3,
            // that municipality and the Simples option, and yields 2, not the 3 of the first.
            BeltaroEnviarLoteRpsEnvio envio = Lote(4);
            Rps(envio, 0).Servico.ExigibilidadeISS = 3;
            Rps(envio, 1).Servico.CodigoMunicipio = 3550308;
            Rps(envio, 2).Servico.ExigibilidadeISS = 5;
            Rps(envio, 3).Servico.ExigibilidadeISS = 3;
            Rps(envio, 3).Servico.CodigoMunicipio = 3550308;
            Rps(envio, 3).OptanteSimplesNacional = 1;
            Assert.Equal(new[] { "3", "2", "1", "2" }, Valores(EnviaLido(envio), "NaturezaOperacao"));

            // With ServicoForaLC set, the same municipality change that gave 2 above now gives 1.
            Complementos("<ServicoForaLC>Sim</ServicoForaLC>");
            envio = Lote(1);
            Rps(envio, 0).Servico.CodigoMunicipio = 3550308;
            Assert.Equal(new[] { "1" }, Valores(EnviaLido(envio), "NaturezaOperacao"));
        }

        [Fact]
        public void ValorIssDoSimplesEm5103403EArredondarValorIss()
        {
            // Both RPS carry 506.25 with ValorIss zeroed; only the first opts into Simples, and
            // only its ISS is filled in, as 10.13, while the second stays 0.00.
            BeltaroEnviarLoteRpsEnvio envio = Lote(2);
            foreach (int i in new[] { 0, 1 })
            {
                Rps(envio, i).Servico.Valores.ValorServicos = 506.25m;
                Rps(envio, i).Servico.Valores.ValorIss = 0;
            }
            Rps(envio, 0).OptanteSimplesNacional = 1;
            Assert.Equal(new[] { "10.13", "0.00" }, Valores(EnviaLido(envio), "ValorIss"));

            // The single RPS here keeps its default ISS and Simples settings but carries 506.25.
            // With ArredondarValorISS set, the 10.125 that is 2% of 506.25 goes out as 10.12, one
            // cent below the 10.13 above.
            Complementos("<ArredondarValorISS>sim</ArredondarValorISS>");
            envio = Lote(1);
            Rps(envio, 0).Servico.Valores.ValorServicos = 506.25m;
            Assert.Equal(new[] { "10.12" }, Valores(EnviaLido(envio), "ValorIss"));
        }

        [Fact]
        public void IssRetidoBaseCalculoEValorLiquidoDoLoteEnviado()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(2);
            tcValoresDeclaracaoServico valores = Rps(envio, 0).Servico.Valores;
            Rps(envio, 0).Servico.IssRetido = 1;
            // Each optional value needs its Specified flag set, or XmlSerializer leaves the
            // element out of the XML.
            valores.ValorDeducoes = 50; valores.ValorDeducoesSpecified = true;
            valores.DescontoIncondicionado = 10; valores.DescontoIncondicionadoSpecified = true;
            valores.DescontoCondicionado = 5; valores.DescontoCondicionadoSpecified = true;

            XmlDocument enviado = EnviaLido(envio);

            // Retention moves the 20.00 of ISS from ValorIss to ValorIssRetido on the first RPS
            // only.
            Assert.Equal(new[] { "20.00", "0.00" }, Valores(enviado, "ValorIssRetido"));
            Assert.Equal(new[] { "0.00", "20.00" }, Valores(enviado, "ValorIss"));
            // BaseCalculo 940.00 is 1000.00 less the 50 of deductions and the 10 of unconditional
            // discount; the conditional discount does not enter it.
            Assert.Equal(new[] { "940.00", "1000.00" }, Valores(enviado, "BaseCalculo"));
            // The first RPS's net value is the second's 963.50 less 20.00 retained and the 10 and
            // 5 of discounts, giving 928.50; the deductions do not lower it.
            Assert.Equal(new[] { "928.50", "963.50" }, Valores(enviado, "ValorLiquidoNfse"));
        }

        [Fact]
        public void RetiraPonto()
        {
            // By default the service item goes out with its point, as 1.05.
            Assert.Equal(new[] { "1.05" }, Valores(EnviaLido(Lote(1)), "ItemListaServico"));

            // With RetiraPonto set, the point is removed from both ItemListaServico and
            // CodigoTributacaoMunicipio.
            Complementos("<RetiraPonto>sim</RetiraPonto>");
            XmlDocument enviado = EnviaLido(Lote(1));
            Assert.Equal(new[] { "105" }, Valores(enviado, "ItemListaServico"));
            Assert.Equal(new[] { "105" }, Valores(enviado, "CodigoTributacaoMunicipio"));
        }

        [Fact]
        public void HomologacaoEnvia999()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            // Ambiente "h" makes both this send and the cancellation below carry 999 as the
            // municipality code.
            envio.Ambiente = "h";
            Assert.Equal(new[] { "999" }, Valores(EnviaLido(envio), "MunicipioPrestacaoServico"));

            CancelarNfseResposta resposta = Cancela(Emite(Lote(1)), "h");
            Assert.Equal(999, ((RetCancelamento)resposta.Item).NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio);
        }

        [Fact]
        public void TomadorAusenteENoExterior()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(2);
            // A null taker still yields a Cpf of eleven zeros, while the second RPS keeps its own.
            // UF "EX" gives a single Cidade of 99999 across the batch, and no Cep is sent for
            // either RPS.
            Rps(envio, 0).Tomador = null;
            Rps(envio, 1).Tomador.Endereco.Uf = "EX";

            XmlDocument enviado = EnviaLido(envio);

            Assert.Equal(new[] { "00000000000", "12345678909" }, Valores(enviado, "Cpf"));
            Assert.Equal(new[] { "99999" }, Valores(enviado, "Cidade"));
            Assert.Empty(Valores(enviado, "Cep"));
        }

        [Fact]
        public void SincronoSemProtocoloEAindaNaoProcessado()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            // The batch is sent once first, so the synchronous call repeats it and receives E0003
            // inside a ConsultarLoteRps answer.
            Envia(envio);
            string resposta = "";
            Plugin.BeltaroEnviarLoteRpsSincrono(envio, Url, null, 3, 0, ref resposta);
            ConsultarLoteRpsResposta repetido = Le<ConsultarLoteRpsResposta>(resposta);
            Assert.Equal("E0003", ((ListaMensagemRetorno)repetido.Item).MensagemRetorno[0].Codigo);

            // A fresh server started with 3600 and a call with two attempts leaves the batch
            // unprocessed, which comes back as Situacao 2 with a fixed message.
            Plugin.BeltaroEnviarLoteRpsSincrono(Lote(1), IniciaServidor(3600), null, 2, 0, ref resposta);
            ConsultarLoteRpsResposta pendente = Le<ConsultarLoteRpsResposta>(resposta);
            Assert.Equal(2, pendente.Situacao);
            Assert.Equal("Lote ainda não processado.", ((ListaMensagemRetorno)pendente.Item).MensagemRetorno[0].Mensagem);
        }

        [Fact]
        public void ConversaoDasRespostas()
        {
            // An unknown protocol is converted to Situacao 3 with code 0004, and an unknown RPS
            // number to E0008.
            ConsultarLoteRpsResposta desconhecido = ConsultaLote("desconhecido");
            Assert.Equal(3, desconhecido.Situacao);
            Assert.Equal("0004", ((ListaMensagemRetorno)desconhecido.Item).MensagemRetorno[0].Codigo);
            Assert.Equal("E0008", ((ListaMensagemRetorno)ConsultaRps("999999").Item).MensagemRetorno[0].Codigo);

            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            // The CEP is set here so the RPS query can show it survives the round trip.
            Rps(envio, 0).Tomador.Endereco.Cep = "01310100";
            string numero = Emite(envio);
            tcInfDeclaracaoPrestacaoServico declaracao = ((tcCompNfse)ConsultaRps(Rps(envio, 0).Rps.IdentificacaoRps.Numero).Item).Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal(new DateTime(2026, 12, 1), declaracao.Competencia);
            Assert.Equal("01310100", declaracao.Tomador.Endereco.Cep);

            // The cancellation time is checked against the local clock, within one minute either
            // way.
            DateTime dataHora = ((RetCancelamento)Cancela(numero).Item).NfseCancelamento[0].Confirmacao.DataHora;
            Assert.InRange(dataHora, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ConsultaPorNumeroLongoCortaOsQuatroPrimeiros()
        {
            string numero = Emite(Lote(1));

            // The number is padded to eight digits behind four leading characters. The query must
            // still find the NFS-e by the number alone, with those four characters dropped.
            ConsultarNfseFaixaResposta resposta = ConsultaNfse("2026" + numero.PadLeft(8, '0'));

            Assert.Equal(numero, ((ConsultarNfseFaixaRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse.Numero);
        }

        [Fact]
        public void SchemaRecusaRpsSemDiscriminacao()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            // With Discriminacao null the send must throw, and the error message must name the
            // element.
            Rps(envio, 0).Servico.Discriminacao = null;

            Exception erro = Assert.ThrowsAny<Exception>(() => Envia(envio));

            Assert.Contains("Discriminacao", erro.Message);
        }

        [Fact]
        public void ValorLiquidoArquivoDaConsultaEMensagensDoLote()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote(1);
            // The net value must match across the lot, RPS and NFS-e queries, at 963.50 in each.
            string protocolo = Protocolo(Envia(envio));
            tcInfNfse nfse = ((ConsultarLoteRpsRespostaListaNfse)ConsultaLote(protocolo).Item).CompNfse[0].Nfse.InfNfse;
            Assert.Equal(963.50m, nfse.ValoresNfse.ValorLiquidoNfse);
            Assert.Equal(963.50m, ((tcCompNfse)ConsultaRps(Rps(envio, 0).Rps.IdentificacaoRps.Numero).Item).Nfse.InfNfse.ValoresNfse.ValorLiquidoNfse);
            Assert.Equal(963.50m, ((ConsultarNfseFaixaRespostaListaNfse)ConsultaNfse(nfse.Numero).Item).CompNfse[0].Nfse.InfNfse.ValoresNfse.ValorLiquidoNfse);

            // Queries that find nothing run afterwards, yet the archived query file still holds
            // the issued number.
            ConsultaLote("protocolo inexistente");
            ConsultaNfse("999999");
            Assert.Contains("<Numero>" + nfse.Numero + "</Numero>", Arquivado(nfse.Numero + "_consulta.xml"));

            // A raw answer with two messages is deserialized with the city's own schema type and
            // passed straight to the conversion.
            string xml = "<ConsultarLoteRpsResposta xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_lote_rps_resposta.xsd\"><ListaMensagemRetorno>" +
                "<MensagemRetorno><Codigo>99999</Codigo><Mensagem>Lote em processamento.</Mensagem></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>E0160</Codigo><Mensagem>Aguarde.</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta lida = (nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta)new XmlSerializer(typeof(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta)).Deserialize(new StringReader(xml));
            ConsultarLoteRpsResposta convertida = ((plugins.plugin_notacontrol)Plugin).ConverteConsultarLoteRpsResposta(lida, xml);
            // Codes 99999 and E0160 both come out as their last four characters, and this message
            // list turns into Situacao 2.
            Assert.Equal(2, convertida.Situacao);
            tcMensagemRetorno[] mensagens = ((ListaMensagemRetorno)convertida.Item).MensagemRetorno;
            Assert.Equal(new[] { "9999", "0160" }, new[] { mensagens[0].Codigo, mensagens[1].Codigo });
            Assert.Equal(new[] { "Lote em processamento.", "Aguarde." }, new[] { mensagens[0].Mensagem, mensagens[1].Mensagem });
        }
    }
}
