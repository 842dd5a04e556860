/*
 * Builds an attachment descriptor from one attachment-content XML element. The element's Id child
 * becomes Name. That Id is then used to find the header whose contentId matches it in a separate
 * header list; from that header come the MIME type and the content id of its PKCS7 signature. The
 * content's own id is read from an xop:Include href. The namespace manager must map the "ns" and
 * "xop" prefixes.
 */
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class AttachmentContent
    {
        public string Name { get; set; }

        public string ContentId { get; set; }

        public string MimeType { get; set; }

        public string SignContentId { get; set; }

        public static AttachmentContent Parse(XmlNode attachmentContentNode, XmlNamespaceManager nsmgr, XmlNode listAttachmentHeaderNodes)
        {
            AttachmentContent res = new AttachmentContent();

            XmlNode nameNode = attachmentContentNode.SelectSingleNode("ns:Id", nsmgr);

            if (nameNode != null)
            {
                res.Name = nameNode.InnerText;

                if (listAttachmentHeaderNodes != null)
                {
                    // Only the first AttachmentHeader whose contentId text equals Name is used.
                    // Without a match, MimeType and SignContentId stay null.
                    XmlNode attachmentHeaderNode = listAttachmentHeaderNodes.SelectSingleNode($"ns:AttachmentHeader[ns:contentId=\"{res.Name}\"]", nsmgr);

                    if (attachmentHeaderNode != null)
                    {
                        XmlNode mimeTypeNode = attachmentHeaderNode.SelectSingleNode("ns:MimeType", nsmgr);

                        if (mimeTypeNode != null)
                            res.MimeType = mimeTypeNode.InnerText;
                        
                        res.SignContentId = ParseContentId("ns:SignaturePKCS7", attachmentHeaderNode, nsmgr);
                    }
                }
            }

            // Runs even when the Id child is missing, so an entry can have a ContentId but no
            // Name.
            res.ContentId = ParseContentId("ns:Content", attachmentContentNode, nsmgr);

            return res;
        }

        /// <summary>
        /// Returns null unless the named child has an xop:Include with an href that starts with
        /// "cid:".
        /// </summary>
        private static string ParseContentId(string nodeName, XmlNode node, XmlNamespaceManager nsmgr)
        {
            string res = null;

            XmlNode contentHrefNode = node.SelectSingleNode(nodeName, nsmgr);

            if (contentHrefNode != null)
            {
                XmlNode includeNode = contentHrefNode.SelectSingleNode("xop:Include", nsmgr);

                if (includeNode != null)
                {
                    XmlAttribute hrefAttr = includeNode.Attributes["href"];

                    if (hrefAttr != null)
                    {
                        if (hrefAttr.Value.StartsWith("cid:"))
                        {
                            int start = "cid:".Length;
                            string contentId = hrefAttr.Value.Substring(start);
                            int index = contentId.IndexOf("@urn");
                            // The test is index > 0, not >= 0. So in "cid:@urn:x" the marker sits
                            // at position 0 and the whole "@urn:x" is kept.
                            if (index > 0)
                                res = contentId.Substring(0, contentId.IndexOf("@urn"));
                            else
                                res = contentId;
                        }
                    }
                }
            }

            return res;
        }
    }
}
