/*
 * Reads the namespace of the first element inside SenderProvidedRequestData/MessagePrimaryContent
 * of a SOAP envelope and splits a version number out of it. The input is first cut down to the
 * soap:Envelope so surrounding text does not break parsing. Any missing part or parse error gives
 * (null, null).
 */
using System;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// Помощник для извлечения namespace и version из SOAP-конверта СМЭВ3.
    /// </summary>
    public static class XmlNamespaceHelper
    {
        /// <summary>
        /// Извлекает namespace и version из XML SOAP-конверта.
        /// </summary>
        /// <param name="xml">XML строка SOAP-конверта</param>
        /// <param name="logger">Логгер для записи ошибок</param>
        /// <returns>Кортеж (Namespaces, Version) или (null, null) при ошибке</returns>
        public static (string Namespaces, string Version) ExtractNamespaceAndVersion(string xml, ILogger logger = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(xml)) return (null, null);

                int envelopeStart = xml.IndexOf("<soap:Envelope", StringComparison.OrdinalIgnoreCase);
                // Without a soap:Envelope tag the text starts at the first '<'; with no '<' at all
                // nothing is cut and LoadXml fails, giving (null, null).
                if (envelopeStart < 0) envelopeStart = xml.IndexOf('<');
                if (envelopeStart > 0)
                    xml = xml.Substring(envelopeStart);

                int envelopeEnd = xml.IndexOf("</soap:Envelope>", StringComparison.OrdinalIgnoreCase);
                // Text after the closing tag is dropped; the search ignores case but needs the
                // soap prefix.
                if (envelopeEnd > 0)
                {
                    envelopeEnd += "</soap:Envelope>".Length;
                    xml = xml.Substring(0, envelopeEnd);
                }

                logger?.LogTrace("Полученный XML для вытягивание namespace и version: " + xml);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.2");

                // local-name() ignores prefixes and namespaces, so any envelope namespace matches.
                XmlNode messageNode = doc.SelectSingleNode("//*[local-name()='SenderProvidedRequestData']/*[local-name()='MessagePrimaryContent']");
                if (messageNode == null) return (null, null);

                XmlElement firstChild = messageNode.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                if (firstChild == null) return (null, null);

                string fullNamespace = firstChild.NamespaceURI;
                if (string.IsNullOrEmpty(fullNamespace)) return (null, null);

                Match versionMatch = Regex.Match(fullNamespace, @"(\d+\.\d+(?:\.\d+)?)");

                string version = versionMatch.Success ? versionMatch.Groups[1].Value : null;
                if (!string.IsNullOrEmpty(version))
                {
                    // Every "/" plus version is removed; a version not preceded by a slash stays
                    // in the namespace.
                    fullNamespace = fullNamespace.Replace("/" + version, string.Empty);
                }

                return (fullNamespace, version);
            }
            catch (Exception ex)
            {
                // Errors are logged only at trace level and only when a logger is given.
                logger?.LogTrace($"Ошибка при получении Namespace и Version: {ex}");
                return (null, null);
            }
        }
    }
}
