using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The provider's setting nome from complementos.xml in the program's folder, or "" when
        /// the file, the provider or the setting is missing.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string nome)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "complementos.xml");
            if (!File.Exists(arquivo)) return "";

            XmlDocument doc = new XmlDocument();
            doc.Load(arquivo);
            foreach (XmlElement prestador in doc.DocumentElement.GetElementsByTagName("Prestador"))
            {
                if (prestador.GetAttribute("CpfCnpj") == cpfCnpj)
                {
                    XmlElement complemento = prestador[nome];
                    return complemento == null ? "" : complemento.InnerText;
                }
            }
            return "";
        }

        /// <summary>
        /// The NFS-e number as a plain number: its digits, leading zeros dropped.
        /// </summary>
        public static string retornaNumeroNfse(string numero)
        {
            string digitos = new string(numero.Where(char.IsDigit).ToArray()).TrimStart('0');
            return digitos == "" ? "0" : digitos;
        }
    }
}
