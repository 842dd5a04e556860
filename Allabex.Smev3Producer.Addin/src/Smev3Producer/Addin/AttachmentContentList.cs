/*
 * Collects the attachments of an incoming request. It finds the attachment list element under the
 * SOAP body by XPath, using the soap, ns2 and ns prefixes that the caller's namespace manager must
 * define. Each child node is parsed in document order, and the list is empty when that element is
 * absent.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Allabex.RemoteMessaging;

namespace Smev3Producer.Addin
{
    public class AttachmentContentList
    {
        public static List<AttachmentContent> Parse(XmlDocument xmldoc, XmlNamespaceManager nsmgr)
        {
            var attachList = new List<AttachmentContent>();

            var nAttachList = xmldoc.DocumentElement.SelectSingleNode(
                "soap:Body/ns2:GetRequestResponse/ns2:RequestMessage/ns:AttachmentContentList", nsmgr);
            if (nAttachList != null)
            {
                AttachmentContent attach;

                foreach (XmlNode v in nAttachList.ChildNodes)
                {
                    attach = AttachmentContent.Parse(v.OuterXml, nsmgr);
                    attachList.Add(attach);
                }
            }

            return attachList;
        }
    }
}
