/*
 * Reads one file-storage attachment element of an incoming message into four string properties.
 * FSAttachmentsList calls Parse once per child element and passes in the namespace manager that
 * MtomSoapEnvelop builds.
 */
using System;
using System.Xml;

namespace Allabex.Smev3Producer.Addin
{
    public class FSAttachment
    {
        public string Uuid { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
        public string FileName { get; set; }

        public static FSAttachment Parse(string xml, XmlNamespaceManager nsmgr)
        {
            var result = new FSAttachment();
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);
            var node = xmldoc.DocumentElement.SelectSingleNode("ns:uuid", nsmgr);
            if (node != null) result.Uuid = node.InnerText;
            node = xmldoc.DocumentElement.SelectSingleNode("ns:UserName", nsmgr);
            if (node != null) result.UserName = node.InnerText;
            node = xmldoc.DocumentElement.SelectSingleNode("ns:Password", nsmgr);
            if (node != null) result.Password = node.InnerText;
            node = xmldoc.DocumentElement.SelectSingleNode("ns:FileName", nsmgr);
            // Slashes and backslashes are removed from the two ends only, so "/dir\a.pdf/" becomes
            // "dir\a.pdf". Any element that is absent leaves its property null.
            if (node != null) result.FileName = node.InnerText.Trim(new []{'\\', '/'});
            return result;
        }
    }
}
