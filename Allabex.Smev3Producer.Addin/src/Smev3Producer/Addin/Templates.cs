/*
 * Builds SMEV3 SOAP request texts from XML template files by plain string replacement of
 * {PLACEHOLDER} markers. Templates are read from templatesPath/smevVersion and cached per full
 * path together with the file's last write time. An edited file is therefore reread on the next
 * call, while an unchanged one is served from memory. GetRequestRequest, SendResponseRequest and
 * AckRequest each fill their template, the response also nesting signature and attachment
 * fragments. FindMessageID and FindOriginalMessageId pull a tag's text out of a reply with a
 * substring scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Lib;

namespace Smev3Producer.Addin
{
	public class Templates
	{
		private string templatesPath;
        private string smevVersion;
        private string soapNamespace;

        /// <summary>
        /// Maps a template's full path to the UTC last write time seen when it was read, paired
        /// with the text read then.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, KeyValuePair<DateTime, string>> m_fileCacheByStamp
         = new System.Collections.Concurrent.ConcurrentDictionary<string, KeyValuePair<DateTime, string>>();

		public Templates(string templatesPath, string smevVersion, string soapNamespace)
		{
			this.templatesPath = templatesPath;
            this.smevVersion = smevVersion;
            this.soapNamespace = soapNamespace;
		}

        public string ReadText(string templateName)
		{
            // For example, "Templates", "1.2" and "AckRequest.xml" give
            // Templates\1.2\AckRequest.xml on Windows. A relative templatesPath resolves against
            // the process's current directory.
            var filePath = Path.Combine(this.templatesPath, smevVersion, templateName);

            return GetCachedText(filePath);

		}

        /// <summary>
        /// Получить текст файла из директории сервера из кэша если файл не изменен,
        /// иначе обновить кэш и вернуть актульаный текст файла.
        /// </summary>
        /// <param name="templatePath">Адрес шаблона</param>
        /// <returns></returns>
        private string GetCachedText(string templatePath)
        {
            // GetLastWriteTimeUtc returns a fixed placeholder time for a missing file instead of
            // throwing, so a missing template fails at ReadAllText.
            var fileModifyTime = File.GetLastWriteTimeUtc(templatePath);

            if (!m_fileCacheByStamp.ContainsKey(templatePath))
            {
                m_fileCacheByStamp.TryAdd(templatePath, new KeyValuePair<DateTime, string>(fileModifyTime, File.ReadAllText(templatePath)));
            }
            else if (!m_fileCacheByStamp[templatePath].Key.Equals(fileModifyTime)) //если была модификация обновляем кэш
            {
                m_fileCacheByStamp[templatePath] = new KeyValuePair<DateTime, string>(fileModifyTime, File.ReadAllText(templatePath));
            }

            return m_fileCacheByStamp[templatePath].Value;
        }        

		public string GetRequestRequest(string timestamp, string[] selector, string nodeId = null)
		{
			string getRequestRequestTemplate = this.ReadText("GetRequestRequest.xml");
            getRequestRequestTemplate = getRequestRequestTemplate.Replace("{SOAP_VER}", this.soapNamespace).Replace("{SMEV3_VER}", this.smevVersion).Replace("{TIMESTAMP}", timestamp);
			// A selector of exactly two items is read as namespace and root element name and
			// produces stb:NamespaceURI and stb:RootElementLocalName elements. Any other length,
			// such as the single "ALL", clears both placeholders, leaving the request unfiltered.
			if (selector.Length == 2)
			{
                getRequestRequestTemplate = getRequestRequestTemplate.Replace("{NamespaceURI}", "<stb:NamespaceURI>" + selector[0] + "</stb:NamespaceURI>");
                getRequestRequestTemplate = getRequestRequestTemplate.Replace("{RootElementLocalName}", "<stb:RootElementLocalName>" + selector[1] + "</stb:RootElementLocalName>");
			}
			else
			{
                getRequestRequestTemplate = getRequestRequestTemplate.Replace("{NamespaceURI}", "").Replace("{RootElementLocalName}", "");
			}
            // The NodeID element is emitted only for a non-empty nodeId; null or "" removes the
            // placeholder.
            getRequestRequestTemplate = getRequestRequestTemplate.Replace("{NodeID}", !string.IsNullOrEmpty(nodeId) ? ("<stb:NodeID>" + nodeId + "</stb:NodeID>") : "");           
			return getRequestRequestTemplate;
		}

        public string SendResponseRequest(string messageId, string replyTo, string contentXml, string personalSignature, List<RefAttachmentHeader> attachments)
		{
            string sendResponseRequestTemplate = this.ReadText("SendResponseRequest.xml");
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{SOAP_VER}", this.soapNamespace);
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{SMEV3_VER}", this.smevVersion);
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{MESSAGE_ID}", messageId);
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{TO}", replyTo);
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{MESSAGE_PRIMARY_CONTENT}", contentXml);
			// A blank signature clears the placeholder. Otherwise the signature is wrapped in the
			// PERSONAL_SIGNATURE.xml fragment before insertion.
			if (string.IsNullOrWhiteSpace(personalSignature)) //подпись может отсутствовать
			{
                sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{PERSONAL_SIGNATURE}", "");
			}
			else
			{
				string personalSignatureText = this.ReadText("PERSONAL_SIGNATURE.xml");  
				personalSignatureText = personalSignatureText.Replace("{PERSONAL_SIGNATURE}", personalSignature);
                sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{PERSONAL_SIGNATURE}", personalSignatureText);
			}
			string refAttachmentHeaderText = "";
            // Each attachment gets its own copy of REF_ATTACHMENT_HEADER.xml, filled with its
            // UUID, hash, MIME type and signature, appended in list order. attachments must not be
            // null; an empty list is allowed.
            foreach (RefAttachmentHeader attachment in attachments)
			{
				var currentAttachment = this.ReadText("REF_ATTACHMENT_HEADER.xml");
                currentAttachment = currentAttachment.Replace("{FILE_UUID}", attachment.FileUuid);
                currentAttachment = currentAttachment.Replace("{FILE_HASH}", attachment.FileHash);
                currentAttachment = currentAttachment.Replace("{FILE_MIME}", attachment.FileMime);
                currentAttachment = currentAttachment.Replace("{FILE_SIGN}", attachment.FileSign);
				refAttachmentHeaderText += currentAttachment;
			}
			string attachmentHeaderListText = "";
			// With no attachments the list wrapper is left out entirely and the placeholder
			// becomes empty, so no empty list element is produced.
			if (refAttachmentHeaderText.Length > 0)
			{
                attachmentHeaderListText = this.ReadText("REF_ATTACHMENT_HEADER_LIST.xml").Replace("{REF_ATTACHMENT_HEADER_LIST}", refAttachmentHeaderText);
			}
            sendResponseRequestTemplate = sendResponseRequestTemplate.Replace("{REF_ATTACHMENT_HEADER_LIST}", attachmentHeaderListText);
			return sendResponseRequestTemplate;
		}

		public string AckRequest(bool accepted, string messageId)
		{
			string text = this.ReadText("AckRequest.xml");
            text = text.Replace("{SOAP_VER}", this.soapNamespace);
            text = text.Replace("{SMEV3_VER}", this.smevVersion);
			// Lowercase "true"/"false" is what xs:boolean accepts.
			text = text.Replace("{ACCEPTED}", accepted ? "true" : "false");
			text = text.Replace("{MESSAGE_ID}", messageId);
			return text;
		}

        /// <summary>
        /// Case-sensitive, it takes the first tag whose name ends in "MessageID", so it does not
        /// match "OriginalMessageId&gt;". It returns the text up to the next "&lt;/"; for example,
        /// "&lt;a:MessageID&gt;42&lt;/a:MessageID&gt;" gives "42". It returns null when either
        /// marker is missing.
        /// </summary>
        public string FindMessageID(string xml)
        {
            string find = "MessageID>";
            int idx = xml.IndexOf(find);
            if (idx == -1) return null;
            idx += find.Length;
            int endIdx = xml.IndexOf("</", idx);
            if (endIdx == -1) return null;
            return xml.Substring(idx, endIdx - idx);
        }

        /// <summary>
        /// Works the same way as FindMessageID, but matches a name ending in "OriginalMessageId"
        /// with a lowercase "d".
        /// </summary>
        public string FindOriginalMessageId(string xml)
        {
            string find = "OriginalMessageId>";
            int idx = xml.IndexOf(find);
            if (idx == -1) return null;
            idx += find.Length;
            int endIdx = xml.IndexOf("</", idx);
            if (endIdx == -1) return null;
            return xml.Substring(idx, endIdx - idx);
        }
    }
}
