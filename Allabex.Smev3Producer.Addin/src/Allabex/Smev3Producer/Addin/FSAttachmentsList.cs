/*
 * Collects the file-storage attachment descriptions found under the GetRequestResponse request.
 * When the FSAttachmentsList element is absent, it returns an empty list.
 */
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class FSAttachmentsList
    {
        public static List<FSAttachment> Parse(XmlDocument xmldoc, XmlNamespaceManager nsmgr)
        {
            var result = new List<FSAttachment>();
            var node = xmldoc.DocumentElement.SelectSingleNode("soap:Body/ns2:GetRequestResponse/ns2:RequestMessage/ns2:Request/ns:FSAttachmentsList", nsmgr);
            if (node != null)
            {
                // Each child node is turned into text and loaded as its own document, in document
                // order, giving one FSAttachment per child.
                foreach (XmlNode child in node.ChildNodes)
                {
                    var part = FSAttachment.Parse(child.OuterXml, nsmgr);
                    result.Add(part);
                }
            }
            return result;
        }
    }
}
