/*
 * Loads the plug-in assembly, runs the one operation named by the first argument and prints the
 * reply string that the plug-in fills through a ref parameter. The later arguments are read by
 * position: the request XML file, the service URL, then the certificate file and its password. The
 * exit code is 0 after a reply is printed and 1 for a missing or unknown operation.
 */
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace example
{
    /// <summary>
    /// The host's part: loads the plug-in as the NFS-e program does, calls one operation with a
    /// request read from an XML file and prints the reply.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("uso: example OPERACAO [PEDIDO.xml URL [CERTIFICADO.pfx SENHA]]");
                return 1;
            }

            // The plug-in is loaded before the operation name is checked, so even an unknown
            // operation needs the DLL to load.
            IPluginSolucao plugin = CarregaPlugin();
            // The certificate is built only when both the file and the password are given, which
            // takes five or more arguments; with exactly four it stays null.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            string url = args.Length > 2 ? args[2] : null;
            string resposta = "";
            switch (args[0])
            {
                case "Versao":
                    plugin.Versao(ref resposta);
                    break;
                case "RetornaURLs":
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta += Environment.NewLine + homologacao;
                    break;
                case "EnviarLoteRps":
                    // Every operation from here on reads args[1], so it needs at least two
                    // arguments; url and certificado are passed as null when they were not given.
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 5, 1, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                default:
                    Console.WriteLine("operação desconhecida: " + args[0]);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Loads plugin_notacontrol.dll from the program's folder and creates the plug-in through
        /// the host's interface.
        /// </summary>
        public static IPluginSolucao CarregaPlugin()
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_notacontrol.dll"));
            // CreateInstance yields null when no type has that full name, and the cast then gives
            // null; a type that doesn't implement IPluginSolucao makes the cast throw.
            return (IPluginSolucao)assembly.CreateInstance("plugins.plugin_notacontrol");
        }

        /// <summary>
        /// The file's root element must match the XmlRoot name and namespace of T, or Deserialize
        /// throws; the using block closes the stream in either case.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream stream = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
