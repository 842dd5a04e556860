/*
 * Builds SMEV SOAP request strings from XML template files by replacing brace-delimited
 * placeholders. Templates are read from a folder named after the protocol version under the
 * templates path. They are cached per full path with their last write time, so an edited file is
 * reread on its next use. Each builder fills the shared SOAP and SMEV version placeholders, then
 * inserts optional fragments, wrapping a list fragment in its list template only when it has at
 * least one item. FindMessageId pulls a message id out of a response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Allabex.Smev3Producer.Addin
{
    public class Templates
    {
        private string _templatesPath;
        private string _smevVersion;
        private string _soapNamespace;
        /// <summary>
        /// Full template path mapped to its last write time in UTC and its text.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<DateTime, string>> _fileCacheByStamp = new ConcurrentDictionary<string, KeyValuePair<DateTime, string>>();

        /// <summary>
        /// Доступ к шаблонам запросов для протокола СМЭВ
        /// </summary>
        /// <param name="templatesPath">Путь до папки шаблонов</param>
        /// <param name="smevVersion">Тег "версия" протокола СМЭВ</param>
        /// <param name="soapNamespace">Окончание namespace для SOAP</param>
        public Templates(string templatesPath, string smevVersion, string soapNamespace)
        {
            _templatesPath = templatesPath;
            _smevVersion = smevVersion;
            _soapNamespace = soapNamespace;
        }

        private string ReadText(string templateName)
        {
            // For example, templates path "T", version "V" and name "AckRequest.xml" give
            // T\V\AckRequest.xml with the platform separator.
            return GetCachedText(Path.Combine(_templatesPath, _smevVersion, templateName));
        }

        private string GetCachedText(string templatePath)
        {
            // The timestamp is read on every call, so each lookup touches the file system; a
            // missing template makes ReadAllText throw FileNotFoundException.
            DateTime lastModified = File.GetLastWriteTimeUtc(templatePath);
            if (!_fileCacheByStamp.ContainsKey(templatePath))
            {
                _fileCacheByStamp.TryAdd(
                        templatePath,
                        new KeyValuePair<DateTime, string>(lastModified, File.ReadAllText(templatePath))
                );
            }
            else if (!_fileCacheByStamp[templatePath].Key.Equals(lastModified))
            {
                //Файл изменен - ложим в кэш
                _fileCacheByStamp[templatePath] = new KeyValuePair<DateTime, string>(lastModified, File.ReadAllText(templatePath));
            }
            
            return _fileCacheByStamp[templatePath].Value;
        }

        /// <summary>
        /// SOAP запрос на получение запроса
        /// </summary>
        /// <param name="timestamp">Текущее время</param>
        /// <param name="selector">Массив из URI нэймспейса содержимого запроса и корневого элемента</param>
        /// <param name="nodeId">Номер ноды для получения запроса (для кластера без балансировщика)</param>
        /// <returns></returns>
        public string GetRequestRequest(string timestamp, string[] selector, string nodeId = null)
        {
            var xml = new StringBuilder(ReadText("GetRequestRequest.xml"));
            xml.Replace("{SOAP_VER}", _soapNamespace)
                .Replace("{SMEV3_VER}", _smevVersion)
                .Replace("{TIMESTAMP}", timestamp);

            // Only a two-element selector adds both NamespaceURI and RootElementLocalName
            // elements; any other length removes both placeholders.
            if (selector.Length == 2)
            {
                xml.Replace("{NamespaceURI}", string.Format("<stb:NamespaceURI>{0}</stb:NamespaceURI>", selector[0]));
                xml.Replace("{RootElementLocalName}", string.Format("<stb:RootElementLocalName>{0}</stb:RootElementLocalName>", selector[1]));
            }
            else
            {
                xml.Replace("{NamespaceURI}", "").Replace("{RootElementLocalName}", "");
            }

            // A null or empty nodeId removes the NodeID placeholder.
            xml.Replace("{NodeID}", !string.IsNullOrEmpty(nodeId) ? string.Format("<stb:NodeID>{0}</stb:NodeID>", nodeId) : "");

            return xml.ToString();
        }

        /// <summary>
        /// SOAP запрос на отправку ответа
        /// </summary>
        /// <param name="messageId">уникальный идентификатор ответа (сообщения)</param>
        /// <param name="replyTo">ссылка на идентификатор запроса, на который осуществляется ответ</param>
        /// <param name="contentXml">Содержимое ответа</param>
        /// <param name="personalSignature">Отделенная ЕП-ФЛ</param>
        /// <param name="refAttachments">Вложение .sig файла подписи</param>
        /// <param name="attachments">Вложения</param>
        /// <returns></returns>
        public string SendResponseRequest(string messageId, string replyTo, string contentXml, string personalSignature,
            List<RefAttachmentHeader> refAttachments, List<AttachmentHeader> attachments)
        {
            // Placeholders are replaced one after another across the whole buffer; a blank
            // personalSignature removes its placeholder, otherwise the PERSONAL_SIGNATURE.xml
            // fragment is filled and inserted.
            var xml = new StringBuilder(ReadText("SendResponseRequest.xml"))
                .Replace("{SOAP_VER}", _soapNamespace)
                .Replace("{SMEV3_VER}", _smevVersion)
                .Replace("{MESSAGE_ID}", messageId)
                .Replace("{TO}", replyTo)
                .Replace("{MESSAGE_PRIMARY_CONTENT}", contentXml)
                .Replace("{PERSONAL_SIGNATURE}", string.IsNullOrWhiteSpace(personalSignature) ?
                                                 "" : ReadText("PERSONAL_SIGNATURE.xml").Replace("{PERSONAL_SIGNATURE}", personalSignature));

            var refAttachmentHeaderListSb = new StringBuilder();
            // Both attachment lists must be non-null; each item fills its own fresh copy of the
            // header template.
            foreach (var item in refAttachments)
            {
                var refAttachmentHeaderSb = new StringBuilder(ReadText("REF_ATTACHMENT_HEADER.xml"))
                    .Replace("{FILE_UUID}", item.FileUuid)
                    .Replace("{FILE_HASH}", item.FileHash)
                    .Replace("{FILE_MIME}", item.FileMime)
                    .Replace("{FILE_SIGN}", item.FileSign);
                refAttachmentHeaderListSb.Append(refAttachmentHeaderSb);
            }
            // With no items the placeholder becomes empty instead of an empty list wrapper.
            xml.Replace("{REF_ATTACHMENT_HEADER_LIST}",
                refAttachmentHeaderListSb.Length > 0
                    ? ReadText("REF_ATTACHMENT_HEADER_LIST.xml").Replace("{REF_ATTACHMENT_HEADER_LIST}",
                        refAttachmentHeaderListSb.ToString())
                    : "");

            var attachmentHeaderListSb = new StringBuilder();
            var attachmentContentListSb = new StringBuilder();
            foreach (var item in attachments)
            {
                var attHeaderSb = new StringBuilder(ReadText("ATTACHMENT_HEADER.xml"))
                    .Replace("{CONTENT_ID}", item.ContentId)
                    .Replace("{MIME_TYPE}", item.MimeType)
                    .Replace("{CONTENT_SIGN}", item.SignaturePkcs7);
                attachmentHeaderListSb.Append(attHeaderSb);

                // Each attachment adds a header and a content entry with the same content id, so
                // both lists keep the same order.
                attachmentContentListSb.Append(ReadText("ATTACHMENT_CONTENT.xml")
                    .Replace("{CONTENT_ID}", item.ContentId));
            }
            // Header and content lists are wrapped independently, each only when non-empty.
            xml.Replace("{ATTACHMENT_HEADER_LIST}",
                attachmentHeaderListSb.Length > 0
                    ? ReadText("ATTACHMENT_HEADER_LIST.xml").Replace("{ATTACHMENT_HEADER_LIST}",
                        attachmentHeaderListSb.ToString())
                    : "")
                .Replace("{ATTACHMENT_CONTENT_LIST}",
                    attachmentContentListSb.Length > 0
                        ? ReadText("ATTACHMENT_CONTENT_LIST.xml").Replace("{ATTACHMENT_CONTENT_LIST}",
                            attachmentContentListSb.ToString())
                        : "");

            return xml.ToString();
        }

        /// <summary>
        /// SOAP запрос на отправку подтверждения или отказа обработки запроса
        /// </summary>
        /// <param name="accepted">"Принято" или "Отказано"</param>
        /// <param name="messageId">Идентификатор запроса</param>
        /// <returns></returns>
        public string AckRequest(bool accepted, string messageId)
        {
            var xml = new StringBuilder(ReadText("AckRequest.xml"))
                .Replace("{SOAP_VER}", _soapNamespace)
                .Replace("{SMEV3_VER}", _smevVersion)
                .Replace("{ACCEPTED}", accepted ? "true" : "false")
                .Replace("{MESSAGE_ID}", messageId);

            return xml.ToString();
        }

        public static string FindMessageId(string xml)
        {
            // Matches a MessageId element with or without a prefix;
            // "<a:MessageId>0f3e-12</a:MessageId>" gives "0f3e-12", while a missing or non-hex id
            // gives null, and only the first match counts.
            Match match = Regex.Match(xml, "[<:]MessageId>([0-9A-Fa-f-]+)<");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
