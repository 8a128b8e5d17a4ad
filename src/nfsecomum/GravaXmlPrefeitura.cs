/*
 * Both public methods build a file name from numero and a fixed suffix and hand it to Grava, which
 * does all the writing.
 */
using System;
using System.IO;

namespace nfsecomum
{
    /// <summary>
    /// Archives the city's replies under XmlPrefeitura/cpfCnpj in the program's folder.
    /// </summary>
    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(string cpfCnpj, string numero, string xml)
        {
            Grava(cpfCnpj, numero + "_consulta.xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cpfCnpj, string numero, string xml)
        {
            Grava(cpfCnpj, numero + "_cancelamento.xml", xml);
        }

        private static void Grava(string cpfCnpj, string arquivo, string xml)
        {
            string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlPrefeitura", cpfCnpj);
            // CreateDirectory does nothing when the folder already exists. WriteAllText replaces
            // any earlier file, so a second query for numero 15 overwrites 15_consulta.xml.
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, arquivo), xml);
        }
    }
}
