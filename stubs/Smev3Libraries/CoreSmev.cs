// Stand-in for the maker's SMEV library (Allabex.Core.Smev): the signer of SMEV3 SOAP messages.
// Signs for real with .NET's XML signature (exclusive C14N, RSA-SHA256) over a certificate with
// its private key; the signed element is the one whose Id is "SIGNED_BY_CALLER", the signature goes
// into the CallerInformationSystemSignature element beside it.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Allabex.Core.Smev
{
    public class SmevCertificate
    {
        public string Autor { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}

namespace Allabex.Core.Smev.Utils
{
    public static class SoapHeaderUtils
    {
        public const string SignedElementId = "SIGNED_BY_CALLER";

        /// <summary>Signing from one signer for all threads (kept for the callers; the stand-in has only this one).</summary>
        public static bool IsEnabledStaticSigner { get; set; }

        /// <summary>Signs the element with the given Id (SIGNED_BY_CALLER when empty) and places the signature.</summary>
        public static void SignXmlSoapSmev3(XmlDocument doc, SmevCertificate certificate, bool includeCertificate, string elementId)
        {
            var id = string.IsNullOrEmpty(elementId) ? SignedElementId : elementId;
            var signed = doc.SelectSingleNode($"//*[@Id='{id}']") as XmlElement
                ?? throw new InvalidOperationException($"В сообщении нет элемента с Id=\"{id}\" для подписи");
            var signer = new SignedXml(doc) { SigningKey = certificate.Certificate.GetRSAPrivateKey() };
            signer.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signer.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            var reference = new Reference("#" + id) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signer.AddReference(reference);
            if (includeCertificate)
            {
                signer.KeyInfo = new KeyInfo();
                signer.KeyInfo.AddClause(new KeyInfoX509Data(certificate.Certificate));
            }
            signer.ComputeSignature();
            var signature = doc.ImportNode(signer.GetXml(), true);
            var place = signed.ParentNode.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "CallerInformationSystemSignature");
            if (place == null)
            {
                place = doc.CreateElement(signed.Prefix, "CallerInformationSystemSignature", signed.NamespaceURI);
                signed.ParentNode.InsertAfter(place, signed);
            }
            place.RemoveAll();
            place.AppendChild(signature);
        }
    }
}
