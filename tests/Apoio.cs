using issnet;
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_notacontrol.Tests
{
    /// <summary>
    /// What the tests share: the plug-in created as the example creates it, the stand-in started
    /// in-process, the requests built from the example's sample batch, and the files that the
    /// plug-in reads and writes in the test output folder.
    /// </summary>
    public abstract class Apoio
    {
        public const string CNPJ = "11222333000181";
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly IPluginSolucao Plugin = example.Program.CarregaPlugin();
        /// <summary>
        /// The server is started with zero seconds of delay. It processes a batch right after
        /// storing it and before answering, so ConsultaLote straight after Envia already finds the
        /// NFS-e.
        /// </summary>
        public static readonly string Url = IniciaServidor(0);
        /// <summary>
        /// This counter is never reset during a run, so every RPS number is new to the shared
        /// server. The server rejects an RPS whose number, series and type were already received
        /// for the same CNPJ.
        /// </summary>
        private static int ultimoRps;

        protected Apoio()
        {
            // Every test starts with an empty Prestador entry, whatever an earlier test wrote into
            // complementos.xml.
            Complementos("");
        }

        public static string IniciaServidor(int segundos)
        {
            // Port 0 lets the system pick a free port. The TcpListener is then stopped so that
            // ServidorIssnet's HttpListener can bind the same port.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int porta = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            // Each call makes a new server with empty batch and NFS-e lists. Its thread is a
            // background thread, and nothing here stops it.
            new ServidorIssnet(porta, segundos).Inicia();
            return "http://127.0.0.1:" + porta + "/servicos.asmx";
        }

        public static void Complementos(string configuracoes)
        {
            // The configuracoes text goes in unescaped as the inner XML of Prestador, so it must
            // be well-formed markup; an empty string gives an empty element.
            File.WriteAllText(Path.Combine(Pasta, "complementos.xml"), "<Complementos><Prestador CpfCnpj=\"" + CNPJ + "\">" + configuracoes + "</Prestador></Complementos>");
        }

        public static X509Certificate2 Certificado()
        {
            return new X509Certificate2(Path.Combine(Pasta, "certificado.pfx"), "1234");
        }

        public static T Le<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// The example's sample batch with quantidade RPS, each with a number not used before.
        /// </summary>
        public static BeltaroEnviarLoteRpsEnvio Lote(int quantidade)
        {
            BeltaroEnviarLoteRpsEnvio envio = Exemplo();
            envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = quantidade;
            // The server checks that QuantidadeRps equals the number of RPS. Each RPS is parsed
            // from a fresh copy of the sample, so the array holds distinct objects. With ultimoRps
            // at 4, Lote(2) gives RPS numbers and Ids 5 and 6; ToArray runs the lambda right away,
            // so the numbers are fixed on return.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps = Enumerable.Range(0, quantidade).Select(i =>
            {
                tcDeclaracaoPrestacaoServico rps = Exemplo().EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
                rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++ultimoRps).ToString();
                rps.InfDeclaracaoPrestacaoServico.Rps.Id = ultimoRps.ToString();
                return rps;
            }).ToArray();
            return envio;
        }

        private static BeltaroEnviarLoteRpsEnvio Exemplo()
        {
            return Le<BeltaroEnviarLoteRpsEnvio>(File.ReadAllText(Path.Combine(Pasta, "EnviarLoteRps.xml")));
        }

        public static tcInfDeclaracaoPrestacaoServico Rps(BeltaroEnviarLoteRpsEnvio envio, int i)
        {
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
        }

        public static string Envia(BeltaroEnviarLoteRpsEnvio envio, X509Certificate2 certificado = null)
        {
            string resposta = "";
            // The plug-in writes the server's answer, or whatever it returns instead, into
            // resposta through the ref parameter.
            Plugin.BeltaroEnviarLoteRps(envio, Url, certificado, ref resposta);
            return resposta;
        }

        public static string Protocolo(string resposta)
        {
            EnviarLoteRpsResposta envio = Le<EnviarLoteRpsResposta>(resposta);
            // Items and ItemsElementName are parallel arrays, so the position of Protocolo in one
            // indexes its value in the other. An answer holding only error messages has no
            // Protocolo, so IndexOf gives -1 and the indexing throws.
            return (string)envio.Items[Array.IndexOf(envio.ItemsElementName, ItemsChoiceType3.Protocolo)];
        }

        public static tcIdentificacaoPrestador Prestador()
        {
            tcIdentificacaoPrestador prestador = new tcIdentificacaoPrestador();
            prestador.CpfCnpj = new tcCpfCnpj();
            prestador.CpfCnpj.Item = CNPJ;
            prestador.InscricaoMunicipal = "12345";
            return prestador;
        }

        public static ConsultarLoteRpsResposta ConsultaLote(string protocolo, string url = null)
        {
            BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio.Prestador = Prestador();
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            // The url parameter lets a test query a server other than the shared one, for example
            // one started with a delay.
            Plugin.BeltaroConsultarLoteRps(envio, url ?? Url, null, ref resposta);
            return Le<ConsultarLoteRpsResposta>(resposta);
        }

        /// <summary>
        /// Sends a batch of one RPS and answers the number of its NFS-e.
        /// </summary>
        public static string Emite(BeltaroEnviarLoteRpsEnvio envio)
        {
            // This works only because the shared server has no delay. The cast throws when the
            // answer is a message list, and only the first NFS-e's number is returned.
            ConsultarLoteRpsResposta resposta = ConsultaLote(Protocolo(Envia(envio)));
            return ((ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse.Numero;
        }

        public static ConsultarNfseRpsResposta ConsultaRps(string numeroRps)
        {
            BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
            envio.ConsultarNfseRpsEnvio.Prestador = Prestador();
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps;
            // Serie and Tipo are fixed. The server finds an NFS-e only when number, series and
            // type all equal those of the RPS that produced it.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = "A";
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
            string resposta = "";
            Plugin.BeltaroConsultarNfseRps(envio, Url, null, ref resposta);
            return Le<ConsultarNfseRpsResposta>(resposta);
        }

        public static ConsultarNfseFaixaResposta ConsultaNfse(string numero)
        {
            BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio();
            envio.ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio();
            envio.ConsultarNfseFaixaEnvio.Prestador = Prestador();
            envio.ConsultarNfseFaixaEnvio.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            // Only the initial number of the range is set.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            string resposta = "";
            Plugin.BeltaroConsultarNfse(envio, Url, null, ref resposta);
            return Le<ConsultarNfseFaixaResposta>(resposta);
        }

        public static CancelarNfseResposta Cancela(string numero, string ambiente = "p", X509Certificate2 certificado = null)
        {
            BeltaroCancelarNfseEnvio envio = new BeltaroCancelarNfseEnvio();
            envio.Ambiente = ambiente;
            envio.CancelarNfseEnvio = new CancelarNfseEnvio();
            envio.CancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = 1;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = Prestador().CpfCnpj;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = "12345";
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = 5103403;
            string resposta = "";
            Plugin.BeltaroCancelarNfse(envio, Url, certificado, ref resposta);
            return Le<CancelarNfseResposta>(resposta);
        }

        public static string Arquivado(string arquivo)
        {
            // The plug-in files its server answers under XmlPrefeitura, in one folder for each
            // CNPJ.
            return File.ReadAllText(Path.Combine(Pasta, "XmlPrefeitura", CNPJ, arquivo));
        }

        /// <summary>
        /// The last request that the plug-in logged with the given title, as XML.
        /// </summary>
        public static XmlDocument UltimoEnvio(string titulo)
        {
            // The log is named after today's date, so a test running across midnight reads the new
            // day's file.
            string log = File.ReadAllText(Path.Combine(Pasta, "log", DateTime.Now.ToString("yyyyMMdd") + ".log"));
            // The search takes the last occurrence of the title followed by CRLF and reads up to
            // the next newline. For example, in "...Envio\r\n<a/>\r\n" with title "Envio", the
            // parsed text is "<a/>".
            int inicio = log.LastIndexOf(titulo + "\r\n") + titulo.Length + 2;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(log.Substring(inicio, log.IndexOf(Environment.NewLine, inicio) - inicio));
            return doc;
        }

        public static string[] Valores(XmlDocument doc, string elemento)
        {
            // The "*" namespace matches elements in any namespace. Values come back in document
            // order.
            return doc.GetElementsByTagName(elemento, "*").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }
    }
}
