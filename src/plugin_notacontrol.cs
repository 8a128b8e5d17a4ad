/*
 * Bridges the program's common NFS-e message types and a provider web service that exchanges XML
 * as strings. The public send and query operations convert the common request into a provider
 * schema object, serialize it, patch the root tag text, validate it and post it through a Servicos
 * proxy. The cancellations build their request text by hand, and the send and both cancellations
 * sign it when a certificate is given. Each reply string is deserialized into the provider's
 * response type, converted back by the Converte methods and returned as common-schema XML in the
 * ref resposta string. The static gsXmlPrefeitura and gsNumeroNota carry the raw reply and any
 * note number found during conversion, so queries and cancellations archive the raw reply only
 * when a number was found, while the synchronous send chains a send, repeated status polls and a
 * final lote query.
 */
using nfsecomum;
using nfsetipos;
using Funcoes;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Net;
using proxy_notacontrol;

namespace plugins
{
    /// <summary>
    /// Each operation creates its own proxy, streams and serializers. The ServicePointManager
    /// settings it writes are process-wide. The only instance state is protocolo; the two static
    /// fields are shared by every instance.
    /// </summary>
    public class plugin_notacontrol : IPluginSolucao
    {
        /// <summary>
        /// Value handed to the host by Versao; VERSAO below is only written to the log at the start
        /// of each operation.
        /// </summary>
        private const string VERSAONOVA = "13";
        private const string VERSAO = "v13 07/03/2023";

        /// <summary>
        /// Base location that is prefixed to each schema file name passed to
        /// ValidadorXml.ValidaXML.
        /// </summary>
        private const string NAMESPACE = "http://www.issnetonline.com.br/webserviceabrasf/vsd/";

        /// <summary>
        /// Static, so shared by every instance. It holds the raw reply of the latest query or
        /// cancellation, is set right after the web call, and is read when that same call archives.
        /// </summary>
        private static string gsXmlPrefeitura = "";
        /// <summary>
        /// Note number found while converting a reply. Each query or cancel operation clears it
        /// before conversion. ConverteNfse, ConverteNfseCnfr, ConverteNfseCrpr and
        /// ConverteCancelarNfseResposta set it, and a non-empty value is what triggers archiving of
        /// gsXmlPrefeitura.
        /// </summary>
        private static string gsNumeroNota = "";

        /// <summary>
        /// Protocol text copied from the latest send reply by ConverteEnviarLoteRpsResposta.
        /// BeltaroEnviarLoteRpsSincrono parses its own local copy from the reply string instead of
        /// reading this field.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter; the incoming value of versao is ignored.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref parameters with fixed endpoint strings, whatever their incoming values.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://www.issnetonline.com.br/webserviceabrasf/MUNICIPIO/servicos.asmx";
            homologacao = "http://www.issnetonline.com.br/webserviceabrasf/homologacao/servicos.asmx";
        }

        /// <summary>
        /// Has the shape of a TLS certificate validation callback. It logs the server certificate
        /// name and accepts the certificate only when sslPolicyErrors is None, so a name mismatch
        /// or chain error rejects it.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a batch of RPS. The request is converted, serialized to UTF-8 text, given prefixed
        /// ids and a reordered root tag, signed on InfRps and LoteRps when a certificate is given,
        /// validated and posted. The reply is parsed into the provider response, converted to the
        /// common EnviarLoteRpsResposta and returned as XML. resposta is assigned only at the very
        /// end, so an exception anywhere earlier leaves its incoming value untouched.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroEnviarLoteRps " + VERSAO);
            // The converter receives the whole envio and not just EnviarLoteRpsEnvio because it
            // also reads ComplementoLote and Ambiente, and it looks up configurator complements
            // keyed by the lote CNPJ.
            nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio enviarLoteRpsEnvio = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

            Stream streamEnvio = new MemoryStream(512000);
            XmlSerializer xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio));
            xmlSerializerEnvio.Serialize(streamEnvio, enviarLoteRpsEnvio);
            // The serializer leaves the position at the end of the stream. Rewinding is what lets
            // the following Read copy all Length bytes; 512000 above is only a starting capacity,
            // and MemoryStream grows past it for larger batches.
            streamEnvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bufferEnvio);

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);
            // Prefixes every InfRps and LoteRps id value in the text: id="1" on InfRps becomes
            // id="rps:1", and id="10" on LoteRps becomes id="lote:10". This runs before LoadXml
            // and signing, so the signed document carries the prefixed ids.
            xmlEnvio = xmlEnvio.Replace("InfRps id=\"", "InfRps id=\"rps:");
            xmlEnvio = xmlEnvio.Replace("LoteRps id=\"", "LoteRps id=\"lote:");
            // Swaps the xmlns:xsi and xmlns:xsd declarations on the root so that xsd comes first.
            // The match is on exact text, so any change in the serializer's output or in the
            // target namespace leaves the string untouched.
            xmlEnvio = xmlEnvio.Replace("<EnviarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">", "<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">");

            Log.WriteLine("ENVIO alterado\r\n" + xmlEnvio);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            // Without a certificate the request is neither signed nor refused; it is still
            // validated and posted.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // InfRps elements sit inside LoteRps in the converted request, so each RPS is
                // signed before the lote. Both calls work on the same ref doc, so the second one
                // sees the document as already changed by the first.
                AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref doc);
            }

            // Re-reads the text from doc so that any signatures added above go into the request.
            // With no certificate this is just the loaded text written out again.
            xmlEnvio = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);
            // Validation comes after signing, so the signature elements are part of what the
            // schema check sees.
            ValidadorXml.ValidaXML(NAMESPACE + "servico_enviar_lote_rps_envio.xsd", "servico_enviar_lote_rps_envio.xsd", doc);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            // ServicePointManager settings are static and affect every later HTTP request in the
            // process, not only this proxy, which is why each operation sets them again before its
            // call. Setting Expect100Continue to false makes the body go out without first waiting
            // for a 100-continue answer.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The client certificate is attached only for URLs starting with https. Plain http
            // endpoints get no certificate even when certificado is set.
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            // Per-CNPJ Timeout complement. TryParse leaves timeoutUtilizado at 0 for empty or
            // non-numeric text, and 0 or negative values keep the proxy's default. "30000" sets
            // Timeout to 30000 exactly, with no unit conversion.
            string timeout = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Timeout").Trim();
            int timeoutUtilizado = 0;
            Int32.TryParse(timeout, out timeoutUtilizado);
            if (timeoutUtilizado > 0)
            {
                Log.WriteLine("Timeout original: " + servicos.Timeout + "; alterado para: " + timeoutUtilizado);
                servicos.Timeout = timeoutUtilizado;
            }

            // The service takes and returns XML as strings. The reply is turned back into UTF-8
            // bytes so that XmlSerializer can read it from a stream.
            string xmlResp = servicos.RecepcionarLoteRps(xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + xmlResp);
            streamEnvio = new MemoryStream(512000);
            bufferEnvio = Encoding.UTF8.GetBytes(xmlResp);
            streamEnvio.Write(bufferEnvio, 0, bufferEnvio.Length);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            // Deserializing into the provider's response type throws when the reply's root element
            // does not match that type.
            xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta));
            nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta enviarLoteRpsRespostaPrefeitura = (nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta)xmlSerializerEnvio.Deserialize(streamEnvio);

            // Each choice item is mapped in order. A Protocolo item is also copied into the
            // protocolo field as a side effect.
            nfsetipos.EnviarLoteRpsResposta respostaOriginal = ConverteEnviarLoteRpsResposta(enviarLoteRpsRespostaPrefeitura);

            streamEnvio = new MemoryStream(512000);
            xmlSerializerEnvio = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            // The common response is serialized back to text, so the caller receives XML in the
            // common schema rather than in the provider's.
            xmlSerializerEnvio.Serialize(streamEnvio, respostaOriginal);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bufferEnvio);
        }

        /// <summary>
        /// Sends a batch and, when the reply carries a protocol, polls its status and then fetches
        /// the lote, so the caller always gets a query-shaped reply. tentativas bounds the number
        /// of polls and intervalo is the pause in seconds after each non-final one. The worst-case
        /// wait is about tentativas × intervalo seconds plus the web calls. resposta ends as one of
        /// four things: the renamed send reply, the unprocessed-lote reply, the last raw status
        /// reply, or the converted lote query.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroEnviarLoteRpsSincrono " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            // When the send reply has no Protocolo tag, renaming the root text makes the error
            // list read as a ConsultarLoteRpsResposta. Replace covers both start and end tags, so
            // <EnviarLoteRpsResposta> and its closing tag both change.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
            }
            else
            {
                // Takes the text between the first <Protocolo> and </Protocolo>. For
                // <Protocolo>ABC123</Protocolo>, ini lands just past the opening tag and fim at
                // the closing one, so Substring yields ABC123. The search is plain text, so the
                // tag must appear without a namespace prefix.
                int ini = resposta.IndexOf("<Protocolo>") + ("<Protocolo>").Length;
                int fim = resposta.IndexOf("</Protocolo>");
                string protocolo = resposta.Substring(ini, fim - ini);

                // Builds the query request from the send request's lote data: the same CNPJ with
                // its element choice, the inscrição municipal and the extracted protocol. This one
                // object serves both the status polls and the final lote query.
                BeltaroConsultarLoteRpsEnvio envioConsultaLote = new BeltaroConsultarLoteRpsEnvio();

                envioConsultaLote.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                envioConsultaLote.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                envioConsultaLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                envioConsultaLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                envioConsultaLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
                envioConsultaLote.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                envioConsultaLote.ConsultarLoteRpsEnvio.Protocolo = protocolo;

                // sit starts at "1". A run with no polls, or with replies that never contain
                // Situacao, therefore falls into the first branch below, and boTemSituacao tells
                // those two cases apart.
                string sit = "1";
                bool boTemSituacao = false;
                // This loop polls the batch status up to tentativas times. It stops early on
                // Situacao 3 or 4 and waits intervalo seconds after any other reply, with or
                // without Situacao. With tentativas at zero, nothing is polled and sit stays "1".
                for (int i = 0; i < tentativas; i++)
                {
                    // Each poll is a separate web call through ConsultarSituacaoLoteRps. resposta
                    // holds that raw, unconverted status reply until something below replaces it.
                    resposta = ConsultarSituacaoLoteRps(envioConsultaLote, url, certificado);
                    if (resposta.Contains("<Situacao>"))
                    {
                        boTemSituacao = true;
                        ini = resposta.IndexOf("<Situacao>") + ("<Situacao>").Length;
                        fim = resposta.IndexOf("</Situacao>");
                        // Situacao is read by plain text search as the text between the first pair
                        // of tags, so <Situacao>3</Situacao> gives "3".
                        sit = resposta.Substring(ini, fim - ini);
                        Log.WriteLine("Situacao: " + sit);
                        if (sit.Equals("3") || sit.Equals("4")) break;
                    }
                    Thread.Sleep(intervalo * 1000);
                }

                // For Situacao 1 or 2 after the loop, if some reply carried Situacao, resposta is
                // replaced by the ready-made unprocessed-lote reply. If none did, resposta keeps
                // the last raw status reply, or the converted send reply when tentativas was zero.
                if (sit.Equals("1") || sit.Equals("2"))
                {
                    if (boTemSituacao)
                    {
                        resposta = Rotinas.LoteNaoProcessado();
                    }
                }
                else
                {
                    // Any other Situacao (3, 4 or an unexpected value) leads to the full lote
                    // query, which overwrites resposta with its converted result.
                    BeltaroConsultarLoteRps(envioConsultaLote, url, certificado, ref resposta);
                }
            }
        }

        /// <summary>
        /// Queries a lote by protocol. The request is converted, its root tag patched, validated
        /// and posted unsigned, and the converted ConsultarLoteRpsResposta is returned as XML. The
        /// raw reply goes into gsXmlPrefeitura and gsNumeroNota is cleared right before conversion,
        /// so only a number found in this reply can trigger archiving.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroConsultarLoteRps " + VERSAO);
            nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            
            Stream streamEnvio = new MemoryStream(512000);
            XmlSerializer xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio));
            xmlSerializerEnvio.Serialize(streamEnvio, consultarLoteRpsEnvio);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bufferEnvio);

            // Same namespace-order swap as in the send. The searched text names
            // servico_enviar_lote_rps_envio.xsd, so the string changes only when the serialized
            // root declares that exact namespace.
            xmlEnvio = xmlEnvio.Replace("<ConsultarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">", "<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">");

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);
            ValidadorXml.ValidaXML(NAMESPACE + "servico_consultar_lote_rps_envio.xsd", "servico_consultar_lote_rps_envio.xsd", doc);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            string xmlResp = servicos.ConsultarLoteRps(xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + xmlResp);
            // Stored before any parsing, so the archive keeps the reply exactly as received.
            gsXmlPrefeitura = xmlResp;
            // Cleared before conversion. Otherwise a number left by an earlier call, which the
            // static field would keep, could archive this reply under that number.
            gsNumeroNota = "";
            Stream streamResp = new MemoryStream(512000);
            byte[] bufferResp = Encoding.UTF8.GetBytes(xmlResp);
            streamResp.Write(bufferResp, 0, bufferResp.Length);
            streamResp.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializerResp = new XmlSerializer(typeof(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta));
            nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta consultarLoteRpsRespostaPrefeitura = (nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta)xmlSerializerResp.Deserialize(streamResp);

            // The raw reply text is passed along because the message-list conversion re-reads it
            // to recover codes and messages that the typed object lacks.
            nfsetipos.ConsultarLoteRpsResposta respostaOriginal = ConverteConsultarLoteRpsResposta(consultarLoteRpsRespostaPrefeitura, xmlResp);

            streamEnvio = new MemoryStream(512000);
            xmlSerializerEnvio = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            xmlSerializerEnvio.Serialize(streamEnvio, respostaOriginal);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bufferEnvio);
            // Archiving runs only when the conversion of this reply has set gsNumeroNota.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries one NFS-e by RPS identification using the same sequence: convert, patch,
        /// validate, post unsigned and convert back. A reply holding a note sets gsNumeroNota
        /// through ConverteNfseCrpr, and the raw reply is then archived under that number and the
        /// prestador CNPJ.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroConsultarNfseRps " + VERSAO);
            nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream streamEnvio = new MemoryStream(512000);
            XmlSerializer xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio));
            xmlSerializerEnvio.Serialize(streamEnvio, consultarNfseRpsEnvio);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bufferEnvio);

            // The root tag searched here is ConsultarNfsePorRpsEnvio. Replace changes nothing
            // unless the serialized root has exactly this name, attribute order and namespace.
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfsePorRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">", "<ConsultarNfsePorRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">");

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);
            ValidadorXml.ValidaXML(NAMESPACE + "servico_consultar_nfse_rps_envio.xsd", "servico_consultar_nfse_rps_envio.xsd", doc);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            string xmlResp = servicos.ConsultarNFSePorRPS(xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + xmlResp);
            // Raw reply and cleared number, as in the lote query. The number stays empty when the
            // reply is a message list.
            gsXmlPrefeitura = xmlResp;
            gsNumeroNota = "";

            Stream streamResp = new MemoryStream(512000);
            byte[] bufferResp = Encoding.UTF8.GetBytes(xmlResp);
            streamResp.Write(bufferResp, 0, bufferResp.Length);
            streamResp.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializerResp = new XmlSerializer(typeof(nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta));
            nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta consultarNfseRpsRespostaPrefeitura = (nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta)xmlSerializerResp.Deserialize(streamResp);

            nfsetipos.ConsultarNfseRpsResposta respostaOriginal = ConverteConsultarNfseRpsResposta(consultarNfseRpsRespostaPrefeitura);

            streamEnvio = new MemoryStream(512000);
            xmlSerializerEnvio = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            xmlSerializerEnvio.Serialize(streamEnvio, respostaOriginal);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bufferEnvio);
            
            Log.WriteLine("RESPOSTA convertida\r\n" + xmlResp);
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries an NFS-e by number. The input is a range request, but only NumeroNfseInicial is
        /// sent, after FormataNumero. The reply's first note is converted by ConverteNfseCnfr,
        /// which sets gsNumeroNota and so enables archiving.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroConsultarNfse " + VERSAO);
            nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio consultarNfseEnvio = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            Stream streamEnvio = new MemoryStream(512000);
            XmlSerializer xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio));
            xmlSerializerEnvio.Serialize(streamEnvio, consultarNfseEnvio);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bufferEnvio);

            // Same exact-text root swap, here for ConsultarNfsePorFaixaEnvio; without an exact
            // match the text is sent as serialized.
            xmlEnvio = xmlEnvio.Replace("<ConsultarNfsePorFaixaEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">", "<ConsultarNfsePorFaixaEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_enviar_lote_rps_envio.xsd\">");

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);
            ValidadorXml.ValidaXML(NAMESPACE + "servico_consultar_nfse_envio.xsd", "servico_consultar_nfse_envio.xsd", doc);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            string xmlResp = servicos.ConsultarNfse(xmlEnvio);
            Log.WriteLine("RESPOSTA\r\n" + xmlResp);
            gsXmlPrefeitura = xmlResp;
            // Cleared before conversion; only a reply with a note list sets it again.
            gsNumeroNota = "";

            Stream streamResp = new MemoryStream(512000);
            byte[] bufferResp = Encoding.UTF8.GetBytes(xmlResp);
            streamResp.Write(bufferResp, 0, bufferResp.Length);
            streamResp.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializerResp = new XmlSerializer(typeof(nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta));
            nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta consultarNfseRespostaPrefeitura = (nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta)xmlSerializerResp.Deserialize(streamResp);

            nfsetipos.ConsultarNfseFaixaResposta respostaOriginal = ConverteConsultarNfseResposta(consultarNfseRespostaPrefeitura);

            streamEnvio = new MemoryStream(512000);
            xmlSerializerEnvio = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            xmlSerializerEnvio.Serialize(streamEnvio, respostaOriginal);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bufferEnvio);
            
            Log.WriteLine("RESPOSTA convertida\r\n" + xmlResp);
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }
        /// <summary>
        /// Shortens a note number longer than 9 characters by dropping its first 4. "1234000056"
        /// (10 characters) becomes "000056", while "123456789" passes unchanged. A null argument
        /// throws on Length.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            return psnumero;
        }
        /// <summary>
        /// Cancels an NFS-e. A non-empty MotivoCancelamento complement for the CNPJ routes the call
        /// to BeltaroCancelarNfseMot with that text. Otherwise the request is built here as a
        /// string with explicit namespace prefixes, signed on InfPedidoCancelamento when a
        /// certificate is given, validated and posted, and its reply is converted into
        /// CancelarNfseResposta.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_notacontrol BeltaroCancelarNfse " + VERSAO);
            // The complement is trimmed and lower-cased before use, so the reason goes out in
            // lower case: "Erro De Valor" is sent as "erro de valor".
            string motcanc = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "MotivoCancelamento").Trim().ToLower();
            if (!string.IsNullOrEmpty(motcanc))
                BeltaroCancelarNfseMot(envio, url, certificado, ref resposta, motcanc);
            else
            {
                nfse_notacontrol_cane.xsd.CancelarNfseEnvio cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

                int codmun;
                // In the test environment, Ambiente "h", the municipality code is replaced by 999.
                // Any other value, including upper-case "H", uses the code from the request.
                if (envio.Ambiente.Equals("h"))
                {
                    codmun = 999;
                }
                else
                {
                    codmun = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                }
                // The request is assembled by concatenation rather than by the serializer: Pedido
                // is unprefixed and the inner elements are in the tc namespace. Values are
                // inserted as they are, with only the reason in BeltaroCancelarNfseMot going
                // through escaping, and the number passes through FormataNumero first.
                string xmlCancelamento = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<p1:CancelarNfseEnvio xmlns:p1=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd\"" +
                    "                       xmlns:tc=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"" +
                    "                       xmlns:ts=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_simples.xsd\">" +
                    "  <Pedido>" +
                    "    <tc:InfPedidoCancelamento>" +
                    "      <tc:IdentificacaoNfse>" +
                    "        <tc:Numero>" + FormataNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + "</tc:Numero>" +
                    "        <tc:Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</tc:Cnpj>" +
                    "        <tc:InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</tc:InscricaoMunicipal>" +
                    "        <tc:CodigoMunicipio>" + codmun + "</tc:CodigoMunicipio>" +
                    "      </tc:IdentificacaoNfse>" +
                    "      <tc:CodigoCancelamento>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</tc:CodigoCancelamento>" +
                    "    </tc:InfPedidoCancelamento>" +
                    "  </Pedido>" +
                    "</p1:CancelarNfseEnvio>";

                Stream streamCancelamento = new MemoryStream(512000);
                XmlSerializer xmlSerializerCancelamento = new XmlSerializer(typeof(nfse_notacontrol_cane.xsd.CancelarNfseEnvio));
                xmlSerializerCancelamento.Serialize(streamCancelamento, cancelarNfseEnvio);

                Log.WriteLine("ENVIO convertido\r\n" + xmlCancelamento);
                XmlDocument doc = new XmlDocument();
                // LoadXml parses the hand-built text, so a value that breaks the XML surfaces here
                // as an exception, before any signing or web call.
                doc.LoadXml(xmlCancelamento);

                if (certificado != null)
                {
                    // Signing targets InfPedidoCancelamento with no id attribute name.
                    // xmlCancelamento is refreshed only when signing ran; otherwise the unsigned
                    // text built above is sent.
                    AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", null, null, ref doc);
                    xmlCancelamento = doc.OuterXml;
                }

                Log.WriteLine("ENVIO assinado\r\n" + xmlCancelamento);
                // Validation uses doc, which already includes the signature when one was added.
                ValidadorXml.ValidaXML(NAMESPACE + "servico_cancelar_nfse_envio.xsd", "servico_cancelar_nfse_envio.xsd", doc);

                Servicos servicos = new Servicos();
                servicos.Url = url;

                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if (url.StartsWith("https"))
                {
                    servicos.ClientCertificates.Add(certificado);
                }

                string xmlResp = servicos.CancelarNfse(xmlCancelamento);
                Log.WriteLine("RESPOSTA\r\n" + xmlResp);
                // As in the queries, the raw reply is stored and the number cleared.
                // ConverteCancelarNfseResposta sets gsNumeroNota only from a confirmation, never
                // from a message list.
                gsXmlPrefeitura = xmlResp;
                gsNumeroNota = "";
                Stream streamResp = new MemoryStream(512000);
                byte[] bufferResp = Encoding.UTF8.GetBytes(xmlResp);
                streamResp.Write(bufferResp, 0, bufferResp.Length);
                streamResp.Seek(0, SeekOrigin.Begin);
                XmlSerializer xmlSerializerResp = new XmlSerializer(typeof(nfse_notacontrol_canr.xsd.CancelarNfseResposta));
                nfse_notacontrol_canr.xsd.CancelarNfseResposta cancelarNfseRespostaPrefeitura = (nfse_notacontrol_canr.xsd.CancelarNfseResposta)xmlSerializerResp.Deserialize(streamResp);

                nfsetipos.CancelarNfseResposta respostaOriginal = ConverteCancelarNfseResposta(cancelarNfseRespostaPrefeitura);

                streamResp = new MemoryStream(512000);
                xmlSerializerCancelamento = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
                xmlSerializerCancelamento.Serialize(streamResp, respostaOriginal);
                streamResp.Seek(0, SeekOrigin.Begin);
                bufferResp = new byte[streamResp.Length];
                streamResp.Read(bufferResp, 0, (int)streamResp.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bufferResp);
                 
                Log.WriteLine("RESPOSTA convertida\r\n" + xmlResp);
                // A confirmed cancellation archives the raw reply through the cancellation writer
                // rather than the query writer.
                if (gsNumeroNota != "")
                {

                    GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
        }

        /// <summary>
        /// This is the cancellation with a reason. The motivoCancelamento argument is written into
        /// the request as escaped XML text.
        /// </summary>
        public void BeltaroCancelarNfseMot(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta, string motivoCancelamento)
        {
            Log.WriteLine("plugin_notacontrol BeltaroCancelarNfse com Justificativa " + VERSAO);
            nfse_notacontrol_cancelar_justificativa.xsd.CancelarNfseEnvio cancelarNfseEnvio = ConverteCancelarNfseEnvioMot(envio.CancelarNfseEnvio);

            int codmun;
            // Same test-environment substitution of 999 as in BeltaroCancelarNfse.
            if (envio.Ambiente.Equals("h"))
            {
                codmun = 999;
            }
            else
            {
                codmun = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            }
            // Same hand-built layout as the plain cancellation, with an extra
            // MotivoCancelamentoNfse element after CodigoCancelamento. Escape turns characters
            // such as & and < into entities, so "a & b" is sent as "a &amp; b".
            string xmlCancelamento = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<p1:CancelarNfseEnvio xmlns:p1=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd\"" +
                "                       xmlns:tc=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"" +
                "                       xmlns:ts=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_simples.xsd\">" +
                "  <Pedido>" +
                "    <tc:InfPedidoCancelamento>" +
                "      <tc:IdentificacaoNfse>" +
                "        <tc:Numero>" + FormataNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + "</tc:Numero>" +
                "        <tc:Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</tc:Cnpj>" +
                "        <tc:InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</tc:InscricaoMunicipal>" +
                "        <tc:CodigoMunicipio>" + codmun + "</tc:CodigoMunicipio>" +
                "      </tc:IdentificacaoNfse>" +
                "      <tc:CodigoCancelamento>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</tc:CodigoCancelamento>" +
                "      <tc:MotivoCancelamentoNfse>" + System.Security.SecurityElement.Escape(motivoCancelamento) + "</tc:MotivoCancelamentoNfse>" +
                "    </tc:InfPedidoCancelamento>" +
                "  </Pedido>" +
                "</p1:CancelarNfseEnvio>";

            Stream streamCancelamento = new MemoryStream(512000);
            XmlSerializer xmlSerializerCancelamento = new XmlSerializer(typeof(nfse_notacontrol_cancelar_justificativa.xsd.CancelarNfseEnvio));
            xmlSerializerCancelamento.Serialize(streamCancelamento, cancelarNfseEnvio);

            Log.WriteLine("ENVIO convertido\r\n" + xmlCancelamento);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlCancelamento);

            // Same conditional signing and text refresh as in the plain cancellation.
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", null, null, ref doc);
                xmlCancelamento = doc.OuterXml;
            }

            // This path posts right after signing, with no schema validation step in between.
            Log.WriteLine("ENVIO assinado\r\n" + xmlCancelamento);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            string xmlResp = servicos.CancelarNfse(xmlCancelamento);
            Log.WriteLine("RESPOSTA\r\n" + xmlResp);
            // From here on, reply handling matches the plain cancellation: the raw text is stored,
            // the number cleared, the reply converted, and archiving runs only if a confirmation
            // supplied the number.
            gsXmlPrefeitura = xmlResp;
            gsNumeroNota = "";
            Stream streamResp = new MemoryStream(512000);
            byte[] bufferResp = Encoding.UTF8.GetBytes(xmlResp);
            streamResp.Write(bufferResp, 0, bufferResp.Length);
            streamResp.Seek(0, SeekOrigin.Begin);
            XmlSerializer xmlSerializerResp = new XmlSerializer(typeof(nfse_notacontrol_canr.xsd.CancelarNfseResposta));
            nfse_notacontrol_canr.xsd.CancelarNfseResposta cancelarNfseRespostaPrefeitura = (nfse_notacontrol_canr.xsd.CancelarNfseResposta)xmlSerializerResp.Deserialize(streamResp);

            nfsetipos.CancelarNfseResposta respostaOriginal = ConverteCancelarNfseResposta(cancelarNfseRespostaPrefeitura);

            streamResp = new MemoryStream(512000);
            xmlSerializerCancelamento = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            xmlSerializerCancelamento.Serialize(streamResp, respostaOriginal);
            streamResp.Seek(0, SeekOrigin.Begin);
            bufferResp = new byte[streamResp.Length];
            streamResp.Read(bufferResp, 0, (int)streamResp.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bufferResp);
            
            Log.WriteLine("RESPOSTA convertida\r\n" + xmlResp);
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }
        /// <summary>
        /// Asks for the lote status using the prestador and protocol from the query request. It
        /// returns the reply text unconverted, and BeltaroEnviarLoteRpsSincrono reads Situacao from
        /// it by text search. No root patch, signing or validation is applied to this request.
        /// </summary>
        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            nfse_notacontrol_csle.xsd.ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new nfse_notacontrol_csle.xsd.ConsultarSituacaoLoteRpsEnvio();
            consultarSituacaoLoteRpsEnvio.Prestador = new nfse_notacontrol_csle.xsd.tcIdentificacaoPrestador();
            consultarSituacaoLoteRpsEnvio.Prestador.CpfCnpj = new nfse_notacontrol_csle.xsd.tcCpfCnpj();
            consultarSituacaoLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            consultarSituacaoLoteRpsEnvio.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            Stream streamEnvio = new MemoryStream(512000);
            XmlSerializer xmlSerializerEnvio = new XmlSerializer(typeof(nfse_notacontrol_csle.xsd.ConsultarSituacaoLoteRpsEnvio));
            xmlSerializerEnvio.Serialize(streamEnvio, consultarSituacaoLoteRpsEnvio);
            streamEnvio.Seek(0, SeekOrigin.Begin);
            byte[] bufferEnvio = new byte[streamEnvio.Length];
            streamEnvio.Read(bufferEnvio, 0, (int)streamEnvio.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(bufferEnvio);

            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + xmlEnvio);

            Servicos servicos = new Servicos();
            servicos.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                servicos.ClientCertificates.Add(certificado);
            }

            string resposta = servicos.ConsultarSituacaoLoteRPS(xmlEnvio);
            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resposta);
            return resposta;
        }

        #region Conversões

        /// <summary>
        /// Builds the provider's EnviarLoteRpsEnvio from the common lote, one tcInfRps per RPS.
        /// ListaRps is sized from QuantidadeRps and the loop reads orig.LoteRps.ListaRps[i] up to
        /// that count, so the common list must hold at least that many entries or indexing throws.
        /// Besides copying fields, it derives NaturezaOperacao, recomputes ISS, base and net
        /// values, and applies the per-CNPJ complements ServicoForaLC, ArredondarValorISS and
        /// RetiraPonto.
        /// </summary>
        private nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio dest = new nfse_notacontrol_elre.xsd.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_notacontrol_elre.xsd.tcLoteRps();
            dest.LoteRps.id = orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_notacontrol_elre.xsd.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            dest.LoteRps.ListaRps = new nfse_notacontrol_elre.xsd.tcRps[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_notacontrol_elre.xsd.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_notacontrol_elre.xsd.tcInfRps();

                nfse_notacontrol_elre.xsd.tcInfRps tipoInfRpsNovo = dest.LoteRps.ListaRps[i].InfRps;
                nfsetipos.tcInfRps tipoInfRpsOriginal = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico tipoInfRpsOriginalMensagem = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                tipoInfRpsNovo.Servico = new nfse_notacontrol_elre.xsd.tcDadosServico();
                nfse_notacontrol_elre.xsd.tcDadosServico tcDadosServicoNovo = tipoInfRpsNovo.Servico;
                nfsetipos.tcDadosServico tcDadosServicoOriginal = tipoInfRpsOriginalMensagem.Servico;

                tipoInfRpsNovo.id = tipoInfRpsOriginal.Id;
                tipoInfRpsNovo.IdentificacaoRps = new nfse_notacontrol_elre.xsd.tcIdentificacaoRps();
                tipoInfRpsNovo.IdentificacaoRps.Numero = tipoInfRpsOriginal.IdentificacaoRps.Numero;
                tipoInfRpsNovo.IdentificacaoRps.Serie = tipoInfRpsOriginal.IdentificacaoRps.Serie;
                tipoInfRpsNovo.IdentificacaoRps.Tipo = tipoInfRpsOriginal.IdentificacaoRps.Tipo;
                tipoInfRpsNovo.DataEmissao = tipoInfRpsOriginal.DataEmissao;
                // First maps ExigibilidadeISS to NaturezaOperacao: 1 and 4 give 1, 2 gives 2, 3
                // gives 3, 5 gives 4, 6 gives 5 and 7 gives 6. Any other value leaves the default.
                // The checks below can override this.
                if(tcDadosServicoOriginal.ExigibilidadeISS==1)tipoInfRpsNovo.NaturezaOperacao = 1;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 4) tipoInfRpsNovo.NaturezaOperacao = 1;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 2) tipoInfRpsNovo.NaturezaOperacao = 2;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 3) tipoInfRpsNovo.NaturezaOperacao = 3;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 5) tipoInfRpsNovo.NaturezaOperacao = 4;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 6) tipoInfRpsNovo.NaturezaOperacao = 5;
                if (tcDadosServicoOriginal.ExigibilidadeISS == 7) tipoInfRpsNovo.NaturezaOperacao = 6;

                tipoInfRpsNovo.RegimeEspecialTributacaoSpecified = tipoInfRpsOriginalMensagem.RegimeEspecialTributacaoSpecified;
                tipoInfRpsNovo.RegimeEspecialTributacao = tipoInfRpsOriginalMensagem.RegimeEspecialTributacao;
                tipoInfRpsNovo.OptanteSimplesNacional = tipoInfRpsOriginalMensagem.OptanteSimplesNacional;
                // For a Simples Nacional prestador (1), the nature is always reset by
                // municipality: 1 when the prestador's address code equals the service
                // municipality, 2 otherwise. Other prestadores get the same reset unless the
                // mapping gave 3, so only ExigibilidadeISS 3 keeps its mapped value. For example,
                // ExigibilidadeISS 5 maps to 4 and then becomes 1 or 2.
                if (tipoInfRpsNovo.OptanteSimplesNacional == 1)
                {
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == tipoInfRpsOriginalMensagem.Servico.CodigoMunicipio)
                        tipoInfRpsNovo.NaturezaOperacao = 1;
                    else
                        tipoInfRpsNovo.NaturezaOperacao = 2;
                }
                else if(tipoInfRpsNovo.NaturezaOperacao != 3)
                {
                    if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == tipoInfRpsOriginalMensagem.Servico.CodigoMunicipio)
                        tipoInfRpsNovo.NaturezaOperacao = 1;// Se estiver na cidade trata como nota normal de imposto ISS;
                    else
                        tipoInfRpsNovo.NaturezaOperacao = 2;
                }

                // Pegando complemento do configurador para definir se a prestação fora da Cidade é tratada como ocorrida na Cidade
                string complem = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ServicoForaLC").Trim().ToLower();
                // "sim" is compared after ToLower, so any casing matches. When it matches and the
                // municipalities differ, the nature becomes 1 again, overriding both the 2 set
                // above and a kept 3. The complement is looked up once per RPS inside the loop.
                if (complem.Equals("sim") && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != tipoInfRpsOriginalMensagem.Servico.CodigoMunicipio)
                {
                    tipoInfRpsNovo.NaturezaOperacao = 1;
                }

                tipoInfRpsNovo.IncentivadorCultural = tipoInfRpsOriginalMensagem.IncentivoFiscal;
                tipoInfRpsNovo.Status = tipoInfRpsOriginal.Status;
                if (tipoInfRpsOriginal.RpsSubstituido != null)
                {
                    tipoInfRpsNovo.RpsSubstituido = new nfse_notacontrol_elre.xsd.tcIdentificacaoRps();
                    tipoInfRpsNovo.RpsSubstituido.Numero = tipoInfRpsOriginal.RpsSubstituido.Numero;
                    tipoInfRpsNovo.RpsSubstituido.Serie = tipoInfRpsOriginal.RpsSubstituido.Serie;
                    tipoInfRpsNovo.RpsSubstituido.Tipo = tipoInfRpsOriginal.RpsSubstituido.Tipo;
                }

                tcDadosServicoNovo.Valores = new nfse_notacontrol_elre.xsd.tcValores();
                nfse_notacontrol_elre.xsd.tcValores tcValoresNovo = tcDadosServicoNovo.Valores;
                tcValoresDeclaracaoServico tcValoresOriginal = tcDadosServicoOriginal.Valores;

                // Each amount is rounded to two places by formatting with "n2" and parsing back,
                // both in the current culture, so 1234.567 becomes 1234.57. The Specified flags
                // put every optional amount into the output, zeros included.
                tcValoresNovo.ValorServicos = System.Convert.ToDecimal(tcValoresOriginal.ValorServicos.ToString("n2"));
                tcValoresNovo.ValorDeducoes = System.Convert.ToDecimal(tcValoresOriginal.ValorDeducoes.ToString("n2")); tcValoresNovo.ValorDeducoesSpecified = true;
                tcValoresNovo.ValorPis = System.Convert.ToDecimal(tcValoresOriginal.ValorPis.ToString("n2")); tcValoresNovo.ValorPisSpecified = true;
                tcValoresNovo.ValorCofins = System.Convert.ToDecimal(tcValoresOriginal.ValorCofins.ToString("n2")); tcValoresNovo.ValorCofinsSpecified = true;
                tcValoresNovo.ValorInss = System.Convert.ToDecimal(tcValoresOriginal.ValorInss.ToString("n2")); tcValoresNovo.ValorInssSpecified = true;
                tcValoresNovo.ValorIr = System.Convert.ToDecimal(tcValoresOriginal.ValorIr.ToString("n2")); tcValoresNovo.ValorIrSpecified = true;
                tcValoresNovo.ValorCsll = System.Convert.ToDecimal(tcValoresOriginal.ValorCsll.ToString("n2")); tcValoresNovo.ValorCsllSpecified = true;
                tcDadosServicoNovo.Valores.IssRetido = tcDadosServicoOriginal.IssRetido;
                // For a Simples prestador in municipality code 5103403 whose incoming ValorIss is
                // 0, ISS is recomputed as (ValorServicos - ValorDeducoes - DescontoIncondicionado
                // - DescontoCondicionado) × Aliquota / 100 and marked specified. With 1000, a 100
                // deduction, no discounts and Aliquota 2, that gives 900 × 0.02 = 18.00. Otherwise
                // the incoming value is rounded and its Specified flag copied.
                if (tipoInfRpsNovo.OptanteSimplesNacional == 1 && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 5103403 && tcDadosServicoOriginal.Valores.ValorIss == 0)
                {
                    tcValoresNovo.ValorIss = System.Convert.ToDecimal(((tcValoresOriginal.ValorServicos - tcValoresOriginal.ValorDeducoes - tcValoresOriginal.DescontoIncondicionado - tcValoresOriginal.DescontoCondicionado) * (tcValoresOriginal.Aliquota / 100)).ToString("n2")); tcValoresNovo.ValorIssSpecified = true;
                }
                else
                {
                    tcValoresNovo.ValorIss = System.Convert.ToDecimal(tcValoresOriginal.ValorIss.ToString("n2")); tcValoresNovo.ValorIssSpecified = tcValoresOriginal.ValorIssSpecified;
                }

                // ArredondarValorISS "sim" replaces ValorIss with the same formula through
                // Math.Round, whichever branch ran above. Math.Round on a decimal rounds midpoints
                // to even, while the "n2" formatting rounds them away from zero, so 2.125 gives
                // 2.12 here but 2.13 above.
                string siArredondaValorIss = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ArredondarValorISS").Trim().ToLower();
                if (siArredondaValorIss.Equals("sim"))
                {
                    tcValoresNovo.ValorIss = Math.Round(((tcValoresOriginal.ValorServicos - tcValoresOriginal.ValorDeducoes - tcValoresOriginal.DescontoIncondicionado - tcValoresOriginal.DescontoCondicionado) * (tcValoresOriginal.Aliquota / 100)), 2);
                }
                tcValoresNovo.OutrasRetencoes = System.Convert.ToDecimal(tcValoresOriginal.OutrasRetencoes.ToString("n2"));
                tcValoresNovo.OutrasRetencoesSpecified = true;
                // BaseCalculo starts from ValorServicos and subtracts deductions and the
                // unconditional discount only when each is flagged Specified. The conditional
                // discount is never subtracted. With 1000, a 100 deduction and a 50 unconditional
                // discount, the base is 850.00.
                tcValoresNovo.BaseCalculoSpecified = true;
                tcValoresNovo.BaseCalculo = tcValoresOriginal.ValorServicos;
                if (tcValoresOriginal.ValorDeducoesSpecified)
                {
                    tcValoresNovo.BaseCalculo -= tcValoresOriginal.ValorDeducoes;
                }
                if (tcValoresOriginal.DescontoIncondicionadoSpecified)
                {
                    tcValoresNovo.BaseCalculo -= tcValoresOriginal.DescontoIncondicionado;

                }
                tcValoresNovo.BaseCalculo = System.Convert.ToDecimal(tcValoresNovo.BaseCalculo.ToString("n2"));

                tcValoresNovo.Aliquota = tcValoresOriginal.Aliquota;
                tcValoresNovo.AliquotaSpecified = tcValoresOriginal.AliquotaSpecified;

                //Acerto para nota de imposto ISS
                if (tcDadosServicoOriginal.IssRetido == 1)
                {
                    // With IssRetido 1, the ISS moves to ValorIssRetido and ValorIss is sent as
                    // 0.00, so 18.00 becomes retained and 0.00 due. Any other IssRetido keeps
                    // ValorIss and sends 0.00 as retained. ValorIssRetido is flagged specified in
                    // both branches.
                    tcValoresNovo.ValorIssRetidoSpecified = true;
                    tcValoresNovo.ValorIssRetido = Convert.ToDecimal(tcValoresNovo.ValorIss.ToString("n2"));
                    tcValoresNovo.ValorIss = 0.00m;
                    tcValoresNovo.ValorIssSpecified = true;
                }
                else
                {
                    tcValoresNovo.ValorIssRetidoSpecified = true;
                    tcValoresNovo.ValorIssRetido = 0.00m;
                }
                tcValoresNovo.ValorLiquidoNfseSpecified = true;
                // Net value is ValorServicos minus the retained ISS, then minus each specified
                // PIS, COFINS, INSS, IR, CSLL, other retentions and both discounts, rounded
                // through "n2". For example, 1000 - 18 retained - 6.50 PIS - 30 COFINS = 945.50.
                // Unretained ISS is not subtracted, and the unrounded source values are used until
                // the final rounding.
                tcValoresNovo.ValorLiquidoNfse = tcValoresOriginal.ValorServicos - tcValoresNovo.ValorIssRetido;
                if (tcValoresOriginal.ValorPisSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.ValorPis;
                }
                if (tcValoresOriginal.ValorCofinsSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.ValorCofins;
                }
                if (tcValoresOriginal.ValorInssSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.ValorInss;
                }
                if (tcValoresOriginal.ValorIrSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.ValorIr;
                }
                if (tcValoresOriginal.ValorCsllSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.ValorCsll;
                }
                if (tcValoresOriginal.OutrasRetencoesSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.OutrasRetencoes;
                }
                if (tcValoresOriginal.DescontoIncondicionadoSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.DescontoIncondicionado;
                }
                if (tcValoresOriginal.DescontoCondicionadoSpecified)
                {
                    tcValoresNovo.ValorLiquidoNfse -= tcValoresOriginal.DescontoCondicionado;
                }

                tcValoresNovo.ValorLiquidoNfse = System.Convert.ToDecimal(tcValoresNovo.ValorLiquidoNfse.ToString("n2"));

                // Discounts are copied only after the net value is computed. They are rounded and
                // always flagged specified, even when the source flags were false.
                tcValoresNovo.DescontoCondicionado = System.Convert.ToDecimal(tcValoresOriginal.DescontoCondicionado.ToString("n2")); tcValoresNovo.DescontoCondicionadoSpecified = true;
                tcValoresNovo.DescontoIncondicionado = System.Convert.ToDecimal(tcValoresOriginal.DescontoIncondicionado.ToString("n2")); tcValoresNovo.DescontoIncondicionadoSpecified = true;

                // RetiraPonto "sim" strips every dot from ItemListaServico and
                // CodigoTributacaoMunicipio, so "01.07" becomes "0107". In that case Replace needs
                // a non-null code, since calling it on null throws.
                string siRetiraPontoServico = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "RetiraPonto").Trim().ToLower();
                if (siRetiraPontoServico.Equals("sim"))
                {
                    tcDadosServicoNovo.ItemListaServico = tcDadosServicoOriginal.ItemListaServico.Replace(".", "");
                }
                else
                {
                    tcDadosServicoNovo.ItemListaServico = tcDadosServicoOriginal.ItemListaServico;
                }
                tcDadosServicoNovo.CodigoCnaeSpecified = tcDadosServicoOriginal.CodigoCnaeSpecified;
                tcDadosServicoNovo.CodigoCnae = tcDadosServicoOriginal.CodigoCnae;
                if (siRetiraPontoServico.Equals("sim"))
                {
                    tcDadosServicoNovo.CodigoTributacaoMunicipio = tcDadosServicoOriginal.CodigoTributacaoMunicipio.Replace(".","");
                }
                else
                {
                    tcDadosServicoNovo.CodigoTributacaoMunicipio = tcDadosServicoOriginal.CodigoTributacaoMunicipio;
                }
                tcDadosServicoNovo.Discriminacao = tcDadosServicoOriginal.Discriminacao;
                // The test environment, "h", sends 999 as the service municipality, matching the
                // cancellation requests.
                if (envio.Ambiente.Equals("h"))
                {
                    tcDadosServicoNovo.MunicipioPrestacaoServico = 999;
                }
                else
                {
                    tcDadosServicoNovo.MunicipioPrestacaoServico = tcDadosServicoOriginal.CodigoMunicipio;
                }

                tipoInfRpsNovo.Prestador = new nfse_notacontrol_elre.xsd.tcIdentificacaoPrestador();
                tipoInfRpsNovo.Prestador.CpfCnpj = new nfse_notacontrol_elre.xsd.tcCpfCnpj();
                tipoInfRpsNovo.Prestador.CpfCnpj.Item = tipoInfRpsOriginalMensagem.Prestador.CpfCnpj.Item;
                tipoInfRpsNovo.Prestador.InscricaoMunicipal = tipoInfRpsOriginalMensagem.Prestador.InscricaoMunicipal;

                tipoInfRpsNovo.Tomador = new nfse_notacontrol_elre.xsd.tcDadosTomador();
                nfse_notacontrol_elre.xsd.tcDadosTomador tomNew = tipoInfRpsNovo.Tomador;
                // When a tomador exists, each of its parts is copied only if present. A missing
                // tomador becomes an identification with the CPF choice and eleven zeros, so the
                // request always has a Tomador element.
                if (tipoInfRpsOriginalMensagem.Tomador != null)
                {
                    nfsetipos.tcDadosTomador tomOld = tipoInfRpsOriginalMensagem.Tomador;
                    if (tomOld.IdentificacaoTomador != null)
                    {
                        tomNew.IdentificacaoTomador = new nfse_notacontrol_elre.xsd.tcIdentificacaoTomador();
                        if (tomOld.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomNew.IdentificacaoTomador.CpfCnpj = new nfse_notacontrol_elre.xsd.tcCpfCnpj();
                            // The element choice is converted through its numeric value, so it
                            // lands on the right member only while both enums keep their members
                            // in the same order.
                            tomNew.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfse_notacontrol_elre.xsd.ItemChoiceType)((byte)tomOld.IdentificacaoTomador.CpfCnpj.ItemElementName);
                            tomNew.IdentificacaoTomador.CpfCnpj.Item = tomOld.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomNew.IdentificacaoTomador.InscricaoMunicipal = tomOld.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomNew.RazaoSocial = tomOld.RazaoSocial;
                    if (tomOld.Endereco != null)
                    {
                        tomNew.Endereco = new nfse_notacontrol_elre.xsd.tcEndereco();
                        tomNew.Endereco.Endereco = tomOld.Endereco.Endereco;
                        tomNew.Endereco.Numero = tomOld.Endereco.Numero;
                        tomNew.Endereco.Complemento = tomOld.Endereco.Complemento;
                        tomNew.Endereco.Bairro = tomOld.Endereco.Bairro;
                        tomNew.Endereco.CidadeSpecified = tomOld.Endereco.CodigoMunicipioSpecified;
                        // For Uf "EX", the city becomes 99999 and Cep is not sent. CidadeSpecified
                        // still follows the source's CodigoMunicipioSpecified, so 99999 is written
                        // only when that flag is true.
                        if (tomOld.Endereco.Uf == "EX")
                        {
                            tomNew.Endereco.Cidade = 99999;
                        }
                        else
                        {
                            tomNew.Endereco.Cidade = tomOld.Endereco.CodigoMunicipio;
                        }
                        tomNew.Endereco.Estado = tomOld.Endereco.Uf;
                        tomNew.Endereco.CepSpecified = (tomOld.Endereco.Uf != "EX");
                        tomNew.Endereco.Cep = tomOld.Endereco.Cep;
                    }
                    if (tomOld.Contato != null)
                    {
                        tomNew.Contato = new nfse_notacontrol_elre.xsd.tcContato();
                        tomNew.Contato.Telefone = tomOld.Contato.Telefone;
                        tomNew.Contato.Email = tomOld.Contato.Email;
                    }
                }
                else
                {
                    tomNew.IdentificacaoTomador = new nfse_notacontrol_elre.xsd.tcIdentificacaoTomador();
                    tomNew.IdentificacaoTomador.CpfCnpj = new nfse_notacontrol_elre.xsd.tcCpfCnpj();
                    tomNew.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_notacontrol_elre.xsd.ItemChoiceType.Cpf;
                    tomNew.IdentificacaoTomador.CpfCnpj.Item = "00000000000";
                }

                // No intermediary is sent, whatever the source holds.
                tipoInfRpsNovo.IntermediarioServico = null;
            }

            return dest;
        }

        /// <summary>
        /// Rebuilds the provider's choice array as the common one, position by position and in the
        /// same order. NumeroLote, DataRecebimento and Protocolo pass their values through. Every
        /// other entry is treated as a message list and cast to the provider's message type, and
        /// the cast throws if the entry is of another type.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_notacontrol_elrr.xsd.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_notacontrol_elrr.xsd.ItemsChoiceType.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_notacontrol_elrr.xsd.ItemsChoiceType.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_notacontrol_elrr.xsd.ItemsChoiceType.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // Kept on the instance, so a later send on the same instance overwrites it.
                    protocolo = orig.Items[i].ToString();
                }
                else
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetornoEnvio((nfse_notacontrol_elrr.xsd.EnviarLoteRpsRespostaListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador CNPJ text, inscrição municipal and protocol into the provider's
        /// lote query.
        /// </summary>
        public nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio dest = new nfse_notacontrol_clre.xsd.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_notacontrol_clre.xsd.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_notacontrol_clre.xsd.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;

            return dest;
        }

        /// <summary>
        /// Chooses by the runtime type of orig.Item. A message list yields the Situacao computed by
        /// ConverteListaMensagemRetornoClrr. A note list is reported as Situacao 4, and only its
        /// first CompNfse is converted, so a lote with several notes comes back with one. If Item
        /// is neither type, dest.Item stays null; a null Item throws on GetType.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsResposta orig, string xmlResp)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            sbyte Situacao;
            if (orig.Item.GetType() == typeof(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoClrr((nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item, xmlResp, out Situacao);
                dest.Situacao = Situacao;
            }
            if (orig.Item.GetType() == typeof(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Situacao=4;//Processado com sucesso
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                tcCompNfse[] CompNfse = new tcCompNfse[1];
                CompNfse[0] = new tcCompNfse();

                nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaNfse ConsultarLoteRpsRespostaPrefeitura = (nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                CompNfse[0].Nfse = new nfsetipos.tcNfse();
                // Version string set on the converted note. ConverteNfse then fills InfNfse and
                // sets gsNumeroNota, which is what later triggers archiving in
                // BeltaroConsultarLoteRps.
                CompNfse[0].Nfse.versao = "2.00";
                CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_notacontrol_clrr.xsd.tcInfNfse infNfseOrigem = ConsultarLoteRpsRespostaPrefeitura.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfseNovo = CompNfse[0].Nfse.InfNfse;
                ConverteNfse(infNfseOrigem, infNfseNovo);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = CompNfse;
            }

            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS number, series and type into the by-RPS query.
        /// </summary>
        public nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio dest = new nfse_notacontrol_crpe.xsd.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_notacontrol_crpe.xsd.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_notacontrol_crpe.xsd.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_notacontrol_crpe.xsd.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// The reply holds either a message list or a single tcCompNfse. The note path converts
        /// through ConverteNfseCrpr, which also sets gsNumeroNota.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_notacontrol_crpr.xsd.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_notacontrol_crpr.xsd.ConsultarNfseRpsRespostaListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoCrpr((nfse_notacontrol_crpr.xsd.ConsultarNfseRpsRespostaListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_notacontrol_crpr.xsd.tcCompNfse))
            {
                tcCompNfse NfseOriginal = new tcCompNfse();
                NfseOriginal.Nfse = new nfsetipos.tcNfse();
                NfseOriginal.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                NfseOriginal.Nfse.versao = "2.00";
                nfse_notacontrol_crpr.xsd.tcInfNfse infNfseOrigem = ((nfse_notacontrol_crpr.xsd.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfseNovo = NfseOriginal.Nfse.InfNfse;
                ConverteNfseCrpr(infNfseOrigem, infNfseNovo);

                dest.Item = NfseOriginal;
            }

            return dest;
        }

        /// <summary>
        /// Only NumeroNfseInicial of the range is used, shortened by FormataNumero. The rest of the
        /// range is not read.
        /// </summary>
        public nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio dest = new nfse_notacontrol_cnfe.xsd.ConsultarNfseEnvio();

            dest.Prestador = new nfse_notacontrol_cnfe.xsd.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_notacontrol_cnfe.xsd.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.NumeroNfse = FormataNumero(orig.Faixa.NumeroNfseInicial);

            return dest;
        }

        /// <summary>
        /// Same shape as the lote query: a message list, or a note list with only CompNfse[0]
        /// converted, here by ConverteNfseCnfr.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_notacontrol_cnfr.xsd.ConsultarNfseResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoCnfr((nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                tcCompNfse[] CompNfse = new tcCompNfse[1];
                CompNfse[0] = new tcCompNfse();

                nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaNfse ConsultarNfseRespostaPrefeitura = (nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaNfse)orig.Item;
                CompNfse[0].Nfse = new nfsetipos.tcNfse();
                CompNfse[0].Nfse.versao = "2.00";
                CompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_notacontrol_cnfr.xsd.tcInfNfse infNfseOrigem = ConsultarNfseRespostaPrefeitura.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse infNfseNovo = CompNfse[0].Nfse.InfNfse;
                ConverteNfseCnfr(infNfseOrigem, infNfseNovo);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = CompNfse;
            }

            return dest;
        }

        /// <summary>
        /// Fills the cancellation object with the fixed InfPedidoCancelamento id "2237", the number
        /// passed through FunGenericas.retornaNumeroNfse, and the cancellation code as text.
        /// </summary>
        public nfse_notacontrol_cane.xsd.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_notacontrol_cane.xsd.CancelarNfseEnvio dest = new nfse_notacontrol_cane.xsd.CancelarNfseEnvio();

            dest.Pedido = new nfse_notacontrol_cane.xsd.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_notacontrol_cane.xsd.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.id = "2237";
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_notacontrol_cane.xsd.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The number here goes through retornaNumeroNfse, while the request string built by
            // the cancellation methods uses FormataNumero.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }

        /// <summary>
        /// Same field mapping as ConverteCancelarNfseEnvio, but into the justificativa schema
        /// types.
        /// </summary>
        public nfse_notacontrol_cancelar_justificativa.xsd.CancelarNfseEnvio ConverteCancelarNfseEnvioMot(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_notacontrol_cancelar_justificativa.xsd.CancelarNfseEnvio dest = new nfse_notacontrol_cancelar_justificativa.xsd.CancelarNfseEnvio();

            dest.Pedido = new nfse_notacontrol_cancelar_justificativa.xsd.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_notacontrol_cancelar_justificativa.xsd.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.id = "2237";
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_notacontrol_cancelar_justificativa.xsd.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }

        /// <summary>
        /// Converts either a message list or a cancellation confirmation. For a confirmation, it
        /// rebuilds the pedido with the CNPJ choice fixed to Cnpj and wraps it in a one-element
        /// NfseCancelamento array. The date is read from the second item of
        /// InfConfirmacaoCancelamento.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_notacontrol_canr.xsd.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_notacontrol_canr.xsd.CancelarNfseRespostaListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoCan((nfse_notacontrol_canr.xsd.CancelarNfseRespostaListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_notacontrol_canr.xsd.tcCancelamentoNfse))
            {
                RetCancelamento retCancelamento = new RetCancelamento();
                retCancelamento.NfseCancelamento = new tcCancelamentoNfse[1];
                retCancelamento.NfseCancelamento[0] = new tcCancelamentoNfse();
                retCancelamento.NfseCancelamento[0].versao = "2.00";
                tcConfirmacaoCancelamento confirmacao = new tcConfirmacaoCancelamento();
                nfse_notacontrol_canr.xsd.tcConfirmacaoCancelamento confirmacaoOrigem = ((nfse_notacontrol_canr.xsd.tcCancelamentoNfse)orig.Item).Confirmacao;

                confirmacao.Pedido = new tcPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                confirmacao.Pedido.InfPedidoCancelamento.Id = confirmacaoOrigem.Pedido.InfPedidoCancelamento.id;
                // int.Parse throws on empty or non-numeric code text, so such a confirmation
                // cannot be converted.
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento = (sbyte)int.Parse(confirmacaoOrigem.Pedido.InfPedidoCancelamento.CodigoCancelamento);
                confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = confirmacaoOrigem.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = confirmacaoOrigem.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = confirmacaoOrigem.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = confirmacaoOrigem.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // Setting the number here is what makes both cancellation methods archive the raw
                // reply.
                gsNumeroNota = confirmacaoOrigem.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // Date parsing falls back in steps. First DateTime.Parse in the current culture;
                // if that throws and the text contains "aaaa", today's date at midnight; otherwise
                // the invariant pattern MM/dd/yyyy HH:mm:ss tt, then DateTime.Parse with the
                // invariant culture, whose failure propagates. Items needs at least two entries,
                // or the read inside the catch throws too.
                try
                {
                    confirmacao.DataHora = DateTime.Parse(confirmacaoOrigem.InfConfirmacaoCancelamento.Items[1].ToString());
                }
                catch
                {
                    string dt = confirmacaoOrigem.InfConfirmacaoCancelamento.Items[1].ToString();
                    System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
                    if (dt.Contains("aaaa"))
                    {
                        try
                        {
                            // The date is rebuilt from today's day, month and year and parsed back
                            // exactly, so the time part is dropped.
                            dt = DateTime.Now.ToString("dd") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("yyyy");
                            confirmacao.DataHora = DateTime.ParseExact(dt, "dd/MM/yyyy", provider);
                        }
                        catch
                        {
                            confirmacao.DataHora = DateTime.Parse(dt);
                        }
                    }
                    else
                    {
                        try
                        {
                            confirmacao.DataHora = DateTime.ParseExact(dt, "MM/dd/yyyy HH:mm:ss tt", provider);
                        }
                        catch
                        {
                            confirmacao.DataHora = DateTime.Parse(dt, provider);
                        }
                    }

                }

                retCancelamento.NfseCancelamento[0].Confirmacao = confirmacao;

                dest.Item = retCancelamento;
            }

            return dest;
        }

        /// <summary>
        /// Copies code, message and correction for each entry of the send reply. A null or empty
        /// list returns early and leaves dest.MensagemRetorno null.
        /// </summary>
        private void ConverteListaMensagemRetornoEnvio(nfse_notacontrol_elrr.xsd.EnviarLoteRpsRespostaListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Situacao starts at 3 and keeps that value when the list is empty or when every message
        /// has a code. The raw reply is loaded only for the fallback that reads the Codigo and
        /// Mensagem elements directly.
        /// </summary>
        private void ConverteListaMensagemRetornoClrr(nfse_notacontrol_clrr.xsd.ConsultarLoteRpsRespostaListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest, string xmlResp, out sbyte Situacao)
        {
            Situacao = 3;
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlResp);
            // GetElementsByTagName with "*" as the namespace matches Codigo and Mensagem in any
            // namespace, in document order. Index i therefore lines up with the i-th message only
            // when each message has exactly one of each element.
            XmlNodeList xmlnodelist = doc.GetElementsByTagName("Codigo", "*");
            XmlNodeList xmlnodelistMsg = doc.GetElementsByTagName("Mensagem", "*");


            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                // A code longer than 4 characters keeps characters 1 to 4, so "A0001X" becomes
                // "0001". Shorter codes pass unchanged, and a null code stays null for the check
                // below.
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo != null ? (orig.MensagemRetorno[i].Codigo.Length > 4 ? orig.MensagemRetorno[i].Codigo.Substring(1, 4) : orig.MensagemRetorno[i].Codigo) : orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                if (dest.MensagemRetorno[i].Codigo == null)
                {
                    // When a message comes back with no code, the raw reply is checked. If its
                    // first Codigo element reads "99999", the batch is reported as Situacao 2
                    // instead of 3. The code is taken from the matching Codigo element by
                    // position, and the text from the matching Mensagem element.
                    if (xmlnodelist[0].InnerText == "99999")
                    {
                        Situacao = 2;
                        dest.MensagemRetorno[i].Codigo = xmlnodelist[i].InnerText.Length > 4 ? xmlnodelist[i].InnerText.Substring(1, 4) : xmlnodelist[i].InnerText;
                        dest.MensagemRetorno[i].Mensagem = xmlnodelistMsg[i].InnerText;
                    }
                }

            }
        }

        /// <summary>
        /// Same plain copy of code, message and correction for the by-RPS query reply; an empty
        /// list leaves the destination null.
        /// </summary>
        private void ConverteListaMensagemRetornoCrpr(nfse_notacontrol_crpr.xsd.ConsultarNfseRpsRespostaListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Same plain copy for the by-number query reply.
        /// </summary>
        private void ConverteListaMensagemRetornoCnfr(nfse_notacontrol_cnfr.xsd.ConsultarNfseRespostaListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Same plain copy for the cancellation reply, with no code trimming, unlike the lote
        /// query.
        /// </summary>
        private void ConverteListaMensagemRetornoCan(nfse_notacontrol_canr.xsd.CancelarNfseRespostaListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Competência text under 10 characters is read as year then month: the first four
        /// characters become the year, the next two the month, and the day is set to 1, so at least
        /// 6 characters are needed. Ten or more characters go to Convert.ToDateTime in the current
        /// culture.
        /// </summary>
        private DateTime ConverteCompetencia(string psCompetencia)
        {
            if (psCompetencia.Length < 10)
            {
                System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
                return DateTime.ParseExact("01/" + psCompetencia.Substring(4, 2) + "/" + psCompetencia.Substring(0, 4), "dd/MM/yyyy", provider);
            }
            else
            {
                return Convert.ToDateTime(psCompetencia);
            }
        }

        /// <summary>
        /// Maps a lote-query note into the common tcInfNfse. It copies identifiers and dates,
        /// rebuilds the net value, prestador address, orgão gerador, RPS data, service fields and
        /// parties, and records the note number in gsNumeroNota. Of the service amounts only
        /// ValorServicos is kept, and NaturezaOperacao is turned back into ExigibilidadeISS.
        /// </summary>
        private void ConverteNfse(nfse_notacontrol_clrr.xsd.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero; gsNumeroNota = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = nfseOrig.NfseSubstituida;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // The net value subtracts each tax that is present in the reply.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                                                      - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                                      - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                                      - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CidadeSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.Cidade;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Estado;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // "D8" left-pads the numeric CEP with zeros to eight digits, so 1234567 becomes
                // "01234567".
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString("D8");
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDecPrestServ = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            infDecPrestServ.Rps = new nfsetipos.tcInfRps();
            if (nfseOrig.IdentificacaoRps != null)
            {
                infDecPrestServ.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDecPrestServ.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                infDecPrestServ.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                infDecPrestServ.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.InvariantCulture;
            // Formatting as day/month/year and parsing back keeps only the date, so the RPS issue
            // time becomes midnight. The other two note converters copy DataEmissaoRps with its
            // time.
            infDecPrestServ.Rps.DataEmissao = DateTime.ParseExact(nfseOrig.DataEmissaoRps.ToString("dd/MM/yyyy"), "dd/MM/yyyy", provider);
            infDecPrestServ.Rps.Status = 1;
            infDecPrestServ.Rps.RpsSubstituido = null;

            // Competência is trimmed first, so ConverteCompetencia measures the real length of
            // padded text.
            infDecPrestServ.Competencia = this.ConverteCompetencia(nfseOrig.Competencia.Trim());

            infDecPrestServ.Servico = new nfsetipos.tcDadosServico();
            nfse_notacontrol_clrr.xsd.tcDadosServico DadosOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico DadosDesc = infDecPrestServ.Servico;
            // Only ValorServicos and IssRetido come over, and every optional amount is flagged
            // unspecified, so the common note carries no tax breakdown in its declaration.
            if (DadosOrig.Valores != null)
            {
                infDecPrestServ.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_notacontrol_clrr.xsd.tcValores ValoresOrig = DadosOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico ValoresDest = DadosDesc.Valores;

                ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                ValoresDest.ValorDeducoesSpecified = false;
                ValoresDest.ValorPisSpecified = false;
                ValoresDest.ValorCofinsSpecified = false;
                ValoresDest.ValorInssSpecified = false;
                ValoresDest.ValorIrSpecified = false;
                ValoresDest.ValorCsllSpecified = false;
                ValoresDest.OutrasRetencoesSpecified = false;
                ValoresDest.ValorIssSpecified = false;
                ValoresDest.AliquotaSpecified = false;
                ValoresDest.DescontoIncondicionadoSpecified = false;
                ValoresDest.DescontoCondicionadoSpecified = false;
                DadosDesc.IssRetido = DadosOrig.Valores.IssRetido;
            }

            DadosDesc.ResponsavelRetencaoSpecified = false;
            DadosDesc.ItemListaServico = DadosOrig.ItemListaServico;
            DadosDesc.CodigoCnaeSpecified = DadosOrig.CodigoCnaeSpecified;
            DadosDesc.CodigoCnae = DadosOrig.CodigoCnae;
            DadosDesc.CodigoTributacaoMunicipio = DadosOrig.CodigoTributacaoMunicipio;
            DadosDesc.Discriminacao = DadosOrig.Discriminacao;
            DadosDesc.CodigoMunicipio = DadosOrig.MunicipioPrestacaoServico;
            DadosDesc.CodigoPais = "1058";

            // Reverse of the send mapping: natures 1 and 2 both become ExigibilidadeISS 1, 3 stays
            // 3, and 4 to 6 become 5 to 7. Any other nature leaves the default.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: //Tributação no município.
                case 2: //Tributação fora do município.
                    DadosDesc.ExigibilidadeISS = 1;
                    break;
                case 3: //Isenção.
                    DadosDesc.ExigibilidadeISS = 3;
                    break;
                case 4: //Imune.
                    DadosDesc.ExigibilidadeISS = 5;
                    break;
                case 5: //Exigibilidade suspensa por decisão judicial.
                    DadosDesc.ExigibilidadeISS = 6;
                    break;
                case 6: //Exigibilidade suspensa por procedimento administrativo.
                    DadosDesc.ExigibilidadeISS = 7;
                    break;
            }
            DadosDesc.MunicipioIncidenciaSpecified = false;
            DadosDesc.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                infDecPrestServ.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDecPrestServ.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The prestador is always labelled Cnpj. For the tomador and the intermediary, a
                // Cpf choice is kept and any other choice becomes Cnpj.
                infDecPrestServ.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDecPrestServ.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                infDecPrestServ.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            if (nfseOrig.TomadorServico != null)
            {
                infDecPrestServ.Tomador = new nfsetipos.tcDadosTomador();
                if (nfseOrig.TomadorServico.IdentificacaoTomador != null)
                {
                    infDecPrestServ.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_notacontrol_clrr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                    infDecPrestServ.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                }
                infDecPrestServ.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    infDecPrestServ.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDecPrestServ.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    infDecPrestServ.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    infDecPrestServ.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    infDecPrestServ.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CidadeSpecified;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.Cidade;
                    infDecPrestServ.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Estado;
                    infDecPrestServ.Tomador.Endereco.CodigoPaisSpecified = false;
                    infDecPrestServ.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString("D8");
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    infDecPrestServ.Tomador.Contato = new nfsetipos.tcContato();
                    infDecPrestServ.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    infDecPrestServ.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            if (nfseOrig.IntermediarioServico != null)
            {
                infDecPrestServ.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_notacontrol_clrr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDecPrestServ.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            infDecPrestServ.ConstrucaoCivil = null;
            infDecPrestServ.RegimeEspecialTributacaoSpecified = false;
            infDecPrestServ.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            // IncentivadorCultural on the provider side feeds IncentivoFiscal, the reverse of the
            // send conversion.
            infDecPrestServ.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// Same mapping as ConverteNfse, for notes from the by-number query, and it also sets
        /// gsNumeroNota. Here DataEmissaoRps is copied as it is.
        /// </summary>
        private void ConverteNfseCnfr(nfse_notacontrol_cnfr.xsd.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero; gsNumeroNota = nfseDest.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = nfseOrig.NfseSubstituida;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // The net value is ValorServicos less each specified PIS, COFINS, INSS, IR and
                // CSLL, so 1000 - 6.50 - 30 = 963.50. ISS and deductions are not subtracted.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                                                      - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                                      - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                                      - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CidadeSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.Cidade;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Estado;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString("D8");
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDecPrestServ = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            infDecPrestServ.Rps = new nfsetipos.tcInfRps();
            if (nfseOrig.IdentificacaoRps != null)
            {
                infDecPrestServ.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDecPrestServ.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                infDecPrestServ.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                infDecPrestServ.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            // Copied with its time part, unlike in ConverteNfse.
            infDecPrestServ.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            infDecPrestServ.Rps.Status = 1;
            infDecPrestServ.Rps.RpsSubstituido = null;

            infDecPrestServ.Competencia = this.ConverteCompetencia(nfseOrig.Competencia.Trim());

            infDecPrestServ.Servico = new nfsetipos.tcDadosServico();
            nfse_notacontrol_cnfr.xsd.tcDadosServico DadosOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico DadosDesc = infDecPrestServ.Servico;
            if (DadosOrig.Valores != null)
            {
                infDecPrestServ.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_notacontrol_cnfr.xsd.tcValores ValoresOrig = DadosOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico ValoresDest = DadosDesc.Valores;

                ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                ValoresDest.ValorDeducoesSpecified = false;
                ValoresDest.ValorPisSpecified = false;
                ValoresDest.ValorCofinsSpecified = false;
                ValoresDest.ValorInssSpecified = false;
                ValoresDest.ValorIrSpecified = false;
                ValoresDest.ValorCsllSpecified = false;
                ValoresDest.OutrasRetencoesSpecified = false;
                ValoresDest.ValorIssSpecified = false;
                ValoresDest.AliquotaSpecified = false;
                ValoresDest.DescontoIncondicionadoSpecified = false;
                ValoresDest.DescontoCondicionadoSpecified = false;
                DadosDesc.IssRetido = DadosOrig.Valores.IssRetido;
            }

            DadosDesc.ResponsavelRetencaoSpecified = false;
            DadosDesc.ItemListaServico = DadosOrig.ItemListaServico;
            DadosDesc.CodigoCnaeSpecified = DadosOrig.CodigoCnaeSpecified;
            DadosDesc.CodigoCnae = DadosOrig.CodigoCnae;
            DadosDesc.CodigoTributacaoMunicipio = DadosOrig.CodigoTributacaoMunicipio;
            DadosDesc.Discriminacao = DadosOrig.Discriminacao;
            DadosDesc.CodigoMunicipio = DadosOrig.MunicipioPrestacaoServico;
            DadosDesc.CodigoPais = "1058";

            // Same nature-to-exigibility table as in ConverteNfse.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: //Tributação no município.
                case 2: //Tributação fora do município.
                    DadosDesc.ExigibilidadeISS = 1;
                    break;
                case 3: //Isenção.
                    DadosDesc.ExigibilidadeISS = 3;
                    break;
                case 4: //Imune.
                    DadosDesc.ExigibilidadeISS = 5;
                    break;
                case 5: //Exigibilidade suspensa por decisão judicial.
                    DadosDesc.ExigibilidadeISS = 6;
                    break;
                case 6: //Exigibilidade suspensa por procedimento administrativo.
                    DadosDesc.ExigibilidadeISS = 7;
                    break;
            }
            DadosDesc.MunicipioIncidenciaSpecified = false;
            DadosDesc.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                infDecPrestServ.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDecPrestServ.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestServ.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDecPrestServ.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                infDecPrestServ.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            if (nfseOrig.TomadorServico != null)
            {
                infDecPrestServ.Tomador = new nfsetipos.tcDadosTomador();
                if (nfseOrig.TomadorServico.IdentificacaoTomador != null)
                {
                    infDecPrestServ.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // A Cpf choice on the provider side stays Cpf; any other choice becomes Cnpj.
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_notacontrol_cnfr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                    infDecPrestServ.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                }
                infDecPrestServ.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    infDecPrestServ.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDecPrestServ.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    infDecPrestServ.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    infDecPrestServ.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    infDecPrestServ.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CidadeSpecified;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.Cidade;
                    infDecPrestServ.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Estado;
                    infDecPrestServ.Tomador.Endereco.CodigoPaisSpecified = false;
                    infDecPrestServ.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString("D8");
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    infDecPrestServ.Tomador.Contato = new nfsetipos.tcContato();
                    infDecPrestServ.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    infDecPrestServ.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            if (nfseOrig.IntermediarioServico != null)
            {
                infDecPrestServ.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_notacontrol_cnfr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDecPrestServ.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            infDecPrestServ.ConstrucaoCivil = null;
            infDecPrestServ.RegimeEspecialTributacaoSpecified = false;
            infDecPrestServ.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            infDecPrestServ.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// Same mapping again, for the single note returned by the by-RPS query. Its number in
        /// gsNumeroNota lets BeltaroConsultarNfseRps archive the raw reply.
        /// </summary>
        private void ConverteNfseCrpr(nfse_notacontrol_crpr.xsd.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero; gsNumeroNota = nfseDest.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = nfseOrig.NfseSubstituida;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // The net value is computed the same way as in the other two note converters,
                // subtracting only the specified federal amounts.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                                                      - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                                      - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                                      - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                                      - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CidadeSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.Cidade;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Estado;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString("D8");
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDecPrestServ = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            infDecPrestServ.Rps = new nfsetipos.tcInfRps();
            if (nfseOrig.IdentificacaoRps != null)
            {
                infDecPrestServ.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDecPrestServ.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                infDecPrestServ.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                infDecPrestServ.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            // Copied with its time part, unlike in ConverteNfse.
            infDecPrestServ.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            infDecPrestServ.Rps.Status = 1;
            infDecPrestServ.Rps.RpsSubstituido = null;

            infDecPrestServ.Competencia = this.ConverteCompetencia(nfseOrig.Competencia.Trim());

            infDecPrestServ.Servico = new nfsetipos.tcDadosServico();
            nfse_notacontrol_crpr.xsd.tcDadosServico DadosOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico DadosDesc = infDecPrestServ.Servico;
            if (DadosOrig.Valores != null)
            {
                infDecPrestServ.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_notacontrol_crpr.xsd.tcValores ValoresOrig = DadosOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico ValoresDest = DadosDesc.Valores;

                ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                ValoresDest.ValorDeducoesSpecified = false;
                ValoresDest.ValorPisSpecified = false;
                ValoresDest.ValorCofinsSpecified = false;
                ValoresDest.ValorInssSpecified = false;
                ValoresDest.ValorIrSpecified = false;
                ValoresDest.ValorCsllSpecified = false;
                ValoresDest.OutrasRetencoesSpecified = false;
                ValoresDest.ValorIssSpecified = false;
                ValoresDest.AliquotaSpecified = false;
                ValoresDest.DescontoIncondicionadoSpecified = false;
                ValoresDest.DescontoCondicionadoSpecified = false;
                DadosDesc.IssRetido = DadosOrig.Valores.IssRetido;
            }

            DadosDesc.ResponsavelRetencaoSpecified = false;
            DadosDesc.ItemListaServico = DadosOrig.ItemListaServico;
            DadosDesc.CodigoCnaeSpecified = DadosOrig.CodigoCnaeSpecified;
            DadosDesc.CodigoCnae = DadosOrig.CodigoCnae;
            DadosDesc.CodigoTributacaoMunicipio = DadosOrig.CodigoTributacaoMunicipio;
            DadosDesc.Discriminacao = DadosOrig.Discriminacao;
            DadosDesc.CodigoMunicipio = DadosOrig.MunicipioPrestacaoServico;
            DadosDesc.CodigoPais = "1058";

            // Natures outside 1 to 6 leave ExigibilidadeISS at its default value.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: //Tributação no município.
                case 2: //Tributação fora do município.
                    DadosDesc.ExigibilidadeISS = 1;
                    break;
                case 3: //Isenção.
                    DadosDesc.ExigibilidadeISS = 3;
                    break;
                case 4: //Imune.
                    DadosDesc.ExigibilidadeISS = 5;
                    break;
                case 5: //Exigibilidade suspensa por decisão judicial.
                    DadosDesc.ExigibilidadeISS = 6;
                    break;
                case 6: //Exigibilidade suspensa por procedimento administrativo.
                    DadosDesc.ExigibilidadeISS = 7;
                    break;
            }
            DadosDesc.MunicipioIncidenciaSpecified = false;
            DadosDesc.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                infDecPrestServ.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDecPrestServ.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestServ.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDecPrestServ.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                infDecPrestServ.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            if (nfseOrig.TomadorServico != null)
            {
                infDecPrestServ.Tomador = new nfsetipos.tcDadosTomador();
                if (nfseOrig.TomadorServico.IdentificacaoTomador != null)
                {
                    infDecPrestServ.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_notacontrol_crpr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                    infDecPrestServ.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                    infDecPrestServ.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                }
                infDecPrestServ.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    infDecPrestServ.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDecPrestServ.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    infDecPrestServ.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    infDecPrestServ.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    infDecPrestServ.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CidadeSpecified;
                    infDecPrestServ.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.Cidade;
                    infDecPrestServ.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Estado;
                    infDecPrestServ.Tomador.Endereco.CodigoPaisSpecified = false;
                    infDecPrestServ.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString("D8");
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    infDecPrestServ.Tomador.Contato = new nfsetipos.tcContato();
                    infDecPrestServ.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    infDecPrestServ.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            if (nfseOrig.IntermediarioServico != null)
            {
                infDecPrestServ.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_notacontrol_crpr.xsd.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj);
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDecPrestServ.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDecPrestServ.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            // Construction data, the special regime and the municipality of incidence are never
            // filled from the reply.
            infDecPrestServ.ConstrucaoCivil = null;
            infDecPrestServ.RegimeEspecialTributacaoSpecified = false;
            infDecPrestServ.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            infDecPrestServ.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        #endregion
    }
}
