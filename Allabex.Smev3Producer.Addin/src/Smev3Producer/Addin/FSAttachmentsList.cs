/*
 * Collects FSAttachment entries from a SOAP GetRequestResponse document, parsing each child of the
 * FSAttachmentsList node separately and returning an empty list when that node is absent.
 */
using System.Collections.Generic;
using System.Xml;

namespace Smev3Producer.Addin
{
	public class FSAttachmentsList
	{
		public static List<FSAttachment> Parse(XmlDocument xmldoc, XmlNamespaceManager nsmgr)
		{
			var attachments = new List<FSAttachment>();
			var attListNode = xmldoc.DocumentElement.SelectSingleNode("soap:Body/ns2:GetRequestResponse/ns2:RequestMessage/ns2:Request/ns:FSAttachmentsList", nsmgr);
			if (attListNode != null)
			{
				foreach (XmlNode attNode in attListNode.ChildNodes)
				{
					var att = FSAttachment.Parse(attNode.OuterXml, nsmgr);
					attachments.Add(att);
				}
			}
			return attachments;
		}
	}
}
