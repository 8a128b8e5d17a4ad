using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag (enveloped XML-DSig, RSA-SHA1) and appends the Signature
        /// to the signed element's parent. The Reference points at the element's idAttribute, or at
        /// the whole document when idAttribute is null.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string idAttribute, string reservado, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
            {
                elementos.Add(elemento);
            }

            foreach (XmlElement elemento in elementos)
            {
                SignedXmlPorId signedXml = new SignedXmlPorId(doc);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference reference = new Reference(idAttribute == null ? "" : "#" + elemento.GetAttribute(idAttribute));
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();
                elemento.ParentNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
        }
    }

    /// <summary>
    /// Finds a referenced element by its id attribute, so that ids such as "rps:1", which are not
    /// NCNames, can be signed and checked.
    /// </summary>
    public class SignedXmlPorId : SignedXml
    {
        public SignedXmlPorId(XmlDocument doc) : base(doc)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            foreach (XmlElement elemento in document.GetElementsByTagName("*"))
            {
                if (elemento.GetAttribute("id") == idValue) return elemento;
            }
            return null;
        }
    }
}
