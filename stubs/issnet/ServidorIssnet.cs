// Stand-in for the city's ISSNet Online web service (servicos.asmx), for tries and tests only.
// It serves the six SOAP 1.1 operations that proxy_notacontrol.Servicos calls on 127.0.0.1 and
// keeps batches and NFS-e in memory.
using nfsecomum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using clrr = nfse_notacontrol_clrr.xsd;

namespace issnet
{
    public class ServidorIssnet
    {
        private const string NAMESPACE = "http://www.issnetonline.com.br/webservice/nfd";
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string VSD = "http://www.issnetonline.com.br/webserviceabrasf/vsd/";
        private const string TC = VSD + "tipos_complexos.xsd";

        private class Lote
        {
            public string Protocolo;
            public string NumeroLote;
            public string CpfCnpj;
            public DateTime Recebimento;
            public nfse_notacontrol_elre.xsd.tcRps[] ListaRps;
            public List<Nota> Notas;
        }

        private class Nota
        {
            public string CpfCnpj;
            public long Numero;
            public bool Cancelada;
            public clrr.tcCompNfse CompNfse;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly int segundos;
        private readonly List<Lote> lotes = new List<Lote>();
        private readonly List<Nota> notas = new List<Nota>();

        public ServidorIssnet(int porta, int segundos)
        {
            this.segundos = segundos;
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public static void Main(string[] args)
        {
            int porta = int.Parse(args[0]);
            ServidorIssnet servidor = new ServidorIssnet(porta, args.Length > 1 ? int.Parse(args[1]) : 0);
            servidor.Inicia();
            Console.WriteLine("Stand-in ISSNet em http://127.0.0.1:" + porta + "/servicos.asmx (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            listener.Start();
            Thread thread = new Thread(Atende);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string corpo;
                int status = 200;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlElement operacao = (XmlElement)envelope.GetElementsByTagName("Body", SOAP)[0].SelectSingleNode("*");
                    string resposta;
                    lock (lotes)
                    {
                        Processa();
                        resposta = Executa(operacao.LocalName, operacao["xml", NAMESPACE].InnerText);
                    }
                    corpo = Envelope(new XElement(XName.Get(operacao.LocalName + "Response", NAMESPACE), new XElement(XName.Get(operacao.LocalName + "Result", NAMESPACE), resposta)));
                }
                catch (Exception ex)
                {
                    status = 500;
                    corpo = Envelope(new XElement(XName.Get("Fault", SOAP), new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)));
                }

                byte[] bytes = Encoding.UTF8.GetBytes(corpo);
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private static string Envelope(XElement conteudo)
        {
            return new XElement(XName.Get("Envelope", SOAP), new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(XName.Get("Body", SOAP), conteudo)).ToString(SaveOptions.DisableFormatting);
        }

        private string Executa(string operacao, string xml)
        {
            switch (operacao)
            {
                case "RecepcionarLoteRps": return RecepcionarLoteRps(xml);
                case "ConsultarSituacaoLoteRPS": return ConsultarSituacaoLoteRps(xml);
                case "ConsultarLoteRps": return ConsultarLoteRps(xml);
                case "ConsultarNFSePorRPS": return ConsultarNfsePorRps(xml);
                case "ConsultarNfse": return ConsultarNfse(xml);
                case "CancelarNfse": return CancelarNfse(xml);
            }
            throw new Exception("Operação desconhecida: " + operacao);
        }

        private string RecepcionarLoteRps(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            if (!AssinaturasValidas(doc))
            {
                return RespostaEnvio(Mensagem("E0001", "Assinatura inválida.", "Assine o lote e cada RPS com o certificado do prestador."));
            }

            nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio envio = Le<nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio>(xml);
            nfse_notacontrol_elre.xsd.tcLoteRps loteRps = envio.LoteRps;
            List<clrr.tcMensagemRetorno> mensagens = new List<clrr.tcMensagemRetorno>();
            if (loteRps.QuantidadeRps != loteRps.ListaRps.Length)
            {
                mensagens.Add(Mensagem("E0002", "QuantidadeRps (" + loteRps.QuantidadeRps + ") difere do número de RPS do lote (" + loteRps.ListaRps.Length + ").", "Informe em QuantidadeRps o número de RPS do lote."));
            }
            List<string> recebidos = lotes.Where(l => l.CpfCnpj == loteRps.CpfCnpj.Item).SelectMany(l => l.ListaRps).Select(ChaveRps).ToList();
            foreach (nfse_notacontrol_elre.xsd.tcRps rps in loteRps.ListaRps)
            {
                if (recebidos.Contains(ChaveRps(rps)))
                {
                    mensagens.Add(Mensagem("E0003", "RPS " + rps.InfRps.IdentificacaoRps.Numero + " série " + rps.InfRps.IdentificacaoRps.Serie + " já recebido.", "Envie cada RPS uma só vez."));
                }
                recebidos.Add(ChaveRps(rps));
            }
            if (mensagens.Count > 0)
            {
                return RespostaEnvio(mensagens.ToArray());
            }

            Lote lote = new Lote();
            lote.Protocolo = Guid.NewGuid().ToString("N");
            lote.NumeroLote = loteRps.NumeroLote;
            lote.CpfCnpj = loteRps.CpfCnpj.Item;
            lote.Recebimento = DateTime.Now;
            lote.ListaRps = loteRps.ListaRps;
            lotes.Add(lote);

            nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta resposta = new nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta();
            resposta.Items = new object[] { lote.NumeroLote, lote.Recebimento, lote.Protocolo };
            resposta.ItemsElementName = new[] { nfse_notacontrol_elrr.xsd.ItemsChoiceType.NumeroLote, nfse_notacontrol_elrr.xsd.ItemsChoiceType.DataRecebimento, nfse_notacontrol_elrr.xsd.ItemsChoiceType.Protocolo };
            Processa();
            return Serializa(resposta);
        }

        private static bool AssinaturasValidas(XmlDocument doc)
        {
            foreach (XmlElement assinatura in doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#"))
            {
                SignedXmlPorId signedXml = new SignedXmlPorId(doc);
                signedXml.LoadXml(assinatura);
                if (!signedXml.CheckSignature()) return false;
            }
            return true;
        }

        private static string RespostaEnvio(params clrr.tcMensagemRetorno[] mensagens)
        {
            nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta resposta = new nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta();
            nfse_notacontrol_elrr.xsd.EnviarLoteRpsRespostaListaMensagemRetorno lista = new nfse_notacontrol_elrr.xsd.EnviarLoteRpsRespostaListaMensagemRetorno();
            lista.MensagemRetorno = mensagens.Select(Copia<nfse_notacontrol_elrr.xsd.tcMensagemRetorno>).ToArray();
            resposta.Items = new object[] { lista };
            resposta.ItemsElementName = new[] { nfse_notacontrol_elrr.xsd.ItemsChoiceType.ListaMensagemRetorno };
            return Serializa(resposta);
        }

        /// <summary>
        /// Each batch received at least SECONDS ago becomes NFS-e, one for each RPS, numbered in
        /// order of receipt.
        /// </summary>
        private void Processa()
        {
            foreach (Lote lote in lotes.Where(l => l.Notas == null && DateTime.Now >= l.Recebimento.AddSeconds(segundos)))
            {
                lote.Notas = new List<Nota>();
                foreach (nfse_notacontrol_elre.xsd.tcRps rps in lote.ListaRps)
                {
                    nfse_notacontrol_elre.xsd.tcInfRps infRps = rps.InfRps;
                    Nota nota = new Nota();
                    nota.CpfCnpj = lote.CpfCnpj;
                    nota.Numero = notas.Count + 1;

                    clrr.tcInfNfse inf = new clrr.tcInfNfse();
                    inf.id = "nfse:" + nota.Numero;
                    inf.Numero = nota.Numero.ToString();
                    inf.CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper();
                    inf.DataEmissao = DateTime.Now;
                    inf.IdentificacaoRps = Copia<clrr.tcIdentificacaoRps>(infRps.IdentificacaoRps);
                    inf.DataEmissaoRps = infRps.DataEmissao;
                    inf.NaturezaOperacao = infRps.NaturezaOperacao;
                    inf.OptanteSimplesNacional = infRps.OptanteSimplesNacional;
                    inf.IncentivadorCultural = infRps.IncentivadorCultural;
                    inf.Competencia = infRps.DataEmissao.ToString("yyyyMM");
                    inf.Servico = Copia<clrr.tcDadosServico>(infRps.Servico);
                    inf.PrestadorServico = new clrr.tcDadosPrestador();
                    inf.PrestadorServico.IdentificacaoPrestador = Copia<clrr.tcIdentificacaoPrestador>(infRps.Prestador);
                    inf.TomadorServico = Copia<clrr.tcDadosTomador>(infRps.Tomador);

                    nota.CompNfse = new clrr.tcCompNfse();
                    nota.CompNfse.Nfse = new clrr.tcNfse();
                    nota.CompNfse.Nfse.InfNfse = inf;
                    lote.Notas.Add(nota);
                    notas.Add(nota);
                }
            }
        }

        private string ConsultarSituacaoLoteRps(string xml)
        {
            nfse_notacontrol_csle.xsd.ConsultarSituacaoLoteRpsEnvio envio = Le<nfse_notacontrol_csle.xsd.ConsultarSituacaoLoteRpsEnvio>(xml);
            XNamespace ns = VSD + "servico_consultar_situacao_lote_rps_resposta.xsd";
            Lote lote = BuscaLote(envio.Prestador.CpfCnpj.Item, envio.Protocolo);
            if (lote == null)
            {
                clrr.tcMensagemRetorno mensagem = MensagemProtocolo();
                XNamespace tc = TC;
                return new XElement(ns + "ConsultarSituacaoLoteRpsResposta", new XElement(ns + "ListaMensagemRetorno", new XElement(ns + "MensagemRetorno",
                    new XElement(tc + "Codigo", mensagem.Codigo), new XElement(tc + "Mensagem", mensagem.Mensagem), new XElement(tc + "Correcao", mensagem.Correcao)))).ToString();
            }
            return new XElement(ns + "ConsultarSituacaoLoteRpsResposta", new XElement(ns + "NumeroLote", lote.NumeroLote), new XElement(ns + "Situacao", lote.Notas == null ? 2 : 4)).ToString();
        }

        private string ConsultarLoteRps(string xml)
        {
            nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio envio = Le<nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio>(xml);
            clrr.ConsultarLoteRpsResposta resposta = new clrr.ConsultarLoteRpsResposta();
            Lote lote = BuscaLote(envio.Prestador.CpfCnpj.Item, envio.Protocolo);
            if (lote == null || lote.Notas == null)
            {
                clrr.ConsultarLoteRpsRespostaListaMensagemRetorno lista = new clrr.ConsultarLoteRpsRespostaListaMensagemRetorno();
                lista.MensagemRetorno = new[] { lote == null ? MensagemProtocolo() : Mensagem("E0005", "Lote ainda não processado.", "Consulte o lote novamente mais tarde.") };
                resposta.Item = lista;
            }
            else
            {
                clrr.ConsultarLoteRpsRespostaListaNfse lista = new clrr.ConsultarLoteRpsRespostaListaNfse();
                lista.CompNfse = lote.Notas.Select(n => n.CompNfse).ToArray();
                resposta.Item = lista;
            }
            return Serializa(resposta);
        }

        private string ConsultarNfsePorRps(string xml)
        {
            nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio envio = Le<nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio>(xml);
            nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta resposta = new nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta();
            Nota nota = notas.FirstOrDefault(n => n.CpfCnpj == envio.Prestador.CpfCnpj.Item
                && n.CompNfse.Nfse.InfNfse.IdentificacaoRps.Numero == envio.IdentificacaoRps.Numero
                && n.CompNfse.Nfse.InfNfse.IdentificacaoRps.Serie == envio.IdentificacaoRps.Serie
                && n.CompNfse.Nfse.InfNfse.IdentificacaoRps.Tipo == envio.IdentificacaoRps.Tipo);
            if (nota == null)
            {
                nfse_notacontrol_crpr.xsd.ConsultarNfseRpsRespostaListaMensagemRetorno lista = new nfse_notacontrol_crpr.xsd.ConsultarNfseRpsRespostaListaMensagemRetorno();
                lista.MensagemRetorno = new[] { Copia<nfse_notacontrol_crpr.xsd.tcMensagemRetorno>(Mensagem("E0008", "Não há NFS-e para o RPS " + envio.IdentificacaoRps.Numero + " série " + envio.IdentificacaoRps.Serie + ".", "Confira o número, a série e o tipo do RPS.")) };
                resposta.Item = lista;
            }
            else
            {
                resposta.Item = Copia<nfse_notacontrol_crpr.xsd.tcCompNfse>(nota.CompNfse);
            }
            return Serializa(resposta);
        }

        private string ConsultarNfse(string xml)
        {
            nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio envio = Le<nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio>(xml);
            nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta resposta = new nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta();
            Nota nota = BuscaNota(envio.Prestador.CpfCnpj.Item, envio.NumeroNfse);
            if (nota == null)
            {
                nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaMensagemRetorno lista = new nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaMensagemRetorno();
                lista.MensagemRetorno = new[] { Copia<nfse_notacontrol_cnfr.xsd.tcMensagemRetorno>(MensagemNfse(envio.NumeroNfse)) };
                resposta.Item = lista;
            }
            else
            {
                nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaNfse lista = new nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaNfse();
                lista.CompNfse = new[] { Copia<nfse_notacontrol_cnfr.xsd.tcCompNfse>(nota.CompNfse) };
                resposta.Item = lista;
            }
            return Serializa(resposta);
        }

        /// <summary>
        /// Reads the plug-in's hand-built cancel request, with or without MotivoCancelamentoNfse,
        /// checks its signature when it has one, and cancels the NFS-e.
        /// </summary>
        private string CancelarNfse(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            nfse_notacontrol_canr.xsd.CancelarNfseResposta resposta = new nfse_notacontrol_canr.xsd.CancelarNfseResposta();
            XmlElement infPedido = (XmlElement)doc.GetElementsByTagName("InfPedidoCancelamento", TC)[0];
            string numero = infPedido["IdentificacaoNfse", TC]["Numero", TC].InnerText;
            Nota nota = BuscaNota(infPedido["IdentificacaoNfse", TC]["Cnpj", TC].InnerText, numero);
            clrr.tcMensagemRetorno mensagem = null;
            if (!AssinaturasValidas(doc))
            {
                mensagem = Mensagem("E0001", "Assinatura inválida.", "Assine o pedido com o certificado do prestador.");
            }
            else if (nota == null)
            {
                mensagem = MensagemNfse(numero);
            }
            else if (nota.Cancelada)
            {
                mensagem = Mensagem("E0007", "NFS-e " + numero + " já cancelada.", "Não cancele uma NFS-e mais de uma vez.");
            }
            if (mensagem != null)
            {
                nfse_notacontrol_canr.xsd.CancelarNfseRespostaListaMensagemRetorno lista = new nfse_notacontrol_canr.xsd.CancelarNfseRespostaListaMensagemRetorno();
                lista.MensagemRetorno = new[] { Copia<nfse_notacontrol_canr.xsd.tcMensagemRetorno>(mensagem) };
                resposta.Item = lista;
                return Serializa(resposta);
            }

            nota.Cancelada = true;
            nfse_notacontrol_canr.xsd.tcCancelamentoNfse cancelamento = new nfse_notacontrol_canr.xsd.tcCancelamentoNfse();
            cancelamento.Confirmacao = new nfse_notacontrol_canr.xsd.tcConfirmacaoCancelamento();
            cancelamento.Confirmacao.Pedido = Copia<nfse_notacontrol_canr.xsd.tcPedidoCancelamento>(infPedido.ParentNode);
            cancelamento.Confirmacao.InfConfirmacaoCancelamento = new nfse_notacontrol_canr.xsd.tcInfConfirmacaoCancelamento();
            cancelamento.Confirmacao.InfConfirmacaoCancelamento.Items = new object[] { true, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") };
            resposta.Item = cancelamento;
            return Serializa(resposta);
        }

        private Lote BuscaLote(string cpfCnpj, string protocolo)
        {
            return lotes.FirstOrDefault(l => l.CpfCnpj == cpfCnpj && l.Protocolo == protocolo);
        }

        /// <summary>
        /// NFS-e numbers compare as numbers: "00000123" finds 123.
        /// </summary>
        private Nota BuscaNota(string cpfCnpj, string numero)
        {
            long valor;
            return long.TryParse(numero, out valor) ? notas.FirstOrDefault(n => n.CpfCnpj == cpfCnpj && n.Numero == valor) : null;
        }

        private static string ChaveRps(nfse_notacontrol_elre.xsd.tcRps rps)
        {
            return rps.InfRps.IdentificacaoRps.Numero + "/" + rps.InfRps.IdentificacaoRps.Serie + "/" + rps.InfRps.IdentificacaoRps.Tipo;
        }

        private static clrr.tcMensagemRetorno Mensagem(string codigo, string texto, string correcao)
        {
            clrr.tcMensagemRetorno mensagem = new clrr.tcMensagemRetorno();
            mensagem.Codigo = codigo;
            mensagem.Mensagem = texto;
            mensagem.Correcao = correcao;
            return mensagem;
        }

        private static clrr.tcMensagemRetorno MensagemProtocolo()
        {
            return Mensagem("E0004", "Protocolo não encontrado para o prestador.", "Informe o protocolo devolvido no envio do lote.");
        }

        private static clrr.tcMensagemRetorno MensagemNfse(string numero)
        {
            return Mensagem("E0006", "NFS-e " + numero + " não encontrada.", "Confira o número da NFS-e e o prestador.");
        }

        private static T Le<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        private static string Serializa(object objeto)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(objeto.GetType()).Serialize(stream, objeto);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Copies a tipos_complexos value (an object or an XML element) into the same type of
        /// another namespace's classes, through its XML.
        /// </summary>
        private static T Copia<T>(object origem)
        {
            XmlRootAttribute raiz = new XmlRootAttribute("Copia");
            raiz.Namespace = TC;
            string xml;
            if (origem is XmlNode)
            {
                xml = "<Copia xmlns=\"" + TC + "\">" + ((XmlNode)origem).InnerXml + "</Copia>";
            }
            else
            {
                StringWriter escritor = new StringWriter();
                new XmlSerializer(origem.GetType(), raiz).Serialize(escritor, origem);
                xml = escritor.ToString();
            }
            return (T)new XmlSerializer(typeof(T), raiz).Deserialize(new StringReader(xml));
        }
    }
}
