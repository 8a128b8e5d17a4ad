using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against schemas/xsdFile under the program's folder. Every error found is
        /// listed in the message of the exception thrown.
        /// </summary>
        public static void ValidaXML(string ns, string xsdFile, XmlDocument doc)
        {
            XmlSchemaSet schemas = new XmlSchemaSet();
            schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas", xsdFile));
            doc.Schemas = schemas;

            StringBuilder erros = new StringBuilder();
            doc.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
            {
                throw new Exception("XML inválido para o schema " + xsdFile + ":\r\n" + erros);
            }
        }
    }
}
