/*
 * Walks a SOAP GetRequestResponse document and turns each child of
 * RequestMessage/AttachmentContentList into an AttachmentContent. The header list under
 * Request/SenderProvidedRequestData is passed along so that MIME types and signature ids can be
 * matched. The result is empty, not null, when the content list is absent. The namespace manager
 * must define soap, ns2 and ns.
 */
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class AttachmentContentList
    {
        public static List<AttachmentContent> Parse(XmlDocument xmldoc, XmlNamespaceManager nsmgr)
        {
            List<AttachmentContent> acList = new List<AttachmentContent>();

            XmlNode attachmentContentListNode = xmldoc.DocumentElement.SelectSingleNode(
                "soap:Body/ns2:GetRequestResponse/ns2:RequestMessage/ns:AttachmentContentList", nsmgr);

            XmlNode attachmentHeaderListNode = xmldoc.DocumentElement.SelectSingleNode(
                "soap:Body/ns2:GetRequestResponse/ns2:RequestMessage/ns2:Request/ns2:SenderProvidedRequestData/ns:AttachmentHeaderList", nsmgr);

            if (attachmentContentListNode != null)
            {
                // ChildNodes covers every child node, not only elements, so each child of any kind
                // adds one entry.
                foreach (XmlNode attachmentContentNode in attachmentContentListNode.ChildNodes)
                {
                    // attachmentHeaderListNode may be null here; AttachmentContent.Parse then
                    // skips the header lookup.
                    AttachmentContent ac = AttachmentContent.Parse(attachmentContentNode, nsmgr, attachmentHeaderListNode);
                    acList.Add(ac);
                }
            }

            return acList;
        }
    }
}
