// ReSharper disable once CheckNamespace

using System.Xml;

namespace Smev3Producer.Addin
{
	public class AttachmentContent
	{
		private string name;
		private string contentId;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string ContentId
		{
			get { return contentId; }
			set { contentId = value; }
		}

		/// <summary>
		/// Reads the Id child as Name and the content id from the href of Content/xop:Include. The
		/// manager must map the ns and xop prefixes, and a missing node leaves its field null.
		/// </summary>
		public static AttachmentContent Parse(string xml, XmlNamespaceManager nsmgr)
		{
			var attachment = new AttachmentContent();
			var doc = new XmlDocument();
			doc.LoadXml(xml);

			var idNode = doc.DocumentElement.SelectSingleNode("ns:Id", nsmgr);
			if (idNode != null)
				attachment.Name = idNode.InnerText;

			var contentNode = doc.DocumentElement.SelectSingleNode("ns:Content", nsmgr);
			if (contentNode != null)
			{
				var includeNode = contentNode.SelectSingleNode("xop:Include", nsmgr);
				if (includeNode != null)
				{
					var attr = includeNode.Attributes["href"];
					if (attr != null)
					{
						// Only cid: references count, and the part before @urn is kept, so
						// cid:abc@urn:x gives abc; an @urn at position 0 keeps the whole
						// remainder.
						if (attr.Value.StartsWith("cid:"))
						{
							var startIndex = "cid:".Length;
							var cid = attr.Value.Substring(startIndex);
							var pos = cid.IndexOf("@urn");
							if(pos > 0)
								attachment.contentId = cid.Substring(0, pos);
							else
								attachment.contentId = cid;
						}
					}
				}
			}
			return attachment;
		}
	}
}
