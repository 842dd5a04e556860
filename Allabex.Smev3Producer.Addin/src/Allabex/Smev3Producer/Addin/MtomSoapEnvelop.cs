/*
 * Parses an SMEV 3 SOAP envelope into a namespace manager plus lists of inline attachments and
 * file-storage attachments. The string overload loads the text and passes it to the XmlDocument
 * overload. The smev3Version string is added to the end of the three SMEV namespace URIs, so it
 * must match the version segment of the received message, or the prefixed FSAttachmentsList lookup
 * finds nothing.
 */
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class MtomSoapEnvelop
    {
        /// <summary>
        /// Private, so instances come only from Parse. Both lists start empty.
        /// </summary>
        private MtomSoapEnvelop()
        {

            this.Attachments = new List<AttachmentContent>();
            this.FSAttachments = new List<FSAttachment>();
        }


        public XmlNamespaceManager XmlNamespaceManager { get; private set; }

        public List<AttachmentContent> Attachments { get; private set; }

        public List<FSAttachment> FSAttachments { get; private set; }

        public static MtomSoapEnvelop Parse(string soapHeader, string smev3Version)
        {
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(soapHeader);
            return  Parse(xmldoc, smev3Version);
        }

        public static MtomSoapEnvelop Parse(XmlDocument xmldoc, string smev3Version)
        {
            var result = new MtomSoapEnvelop();
            var nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");
            nsmgr.AddNamespace("ns", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/" + smev3Version);
            nsmgr.AddNamespace("ns2", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/" + smev3Version);
            nsmgr.AddNamespace("ns3", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/faults/" + smev3Version);
            // Exposed so callers can run further prefixed queries against the same document.
            result.XmlNamespaceManager = nsmgr;
            result.Attachments = AttachmentContentList.Parse(xmldoc, nsmgr);
            result.FSAttachments = FSAttachmentsList.Parse(xmldoc, nsmgr);

            return result;
        }
    }
}
