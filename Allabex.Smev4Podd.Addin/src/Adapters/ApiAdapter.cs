/*
 * Prepares messages for the service reached through port 8171. Content that is not already JSON is
 * read as XML and serialized to JSON. Headers gain Accept-Version 1 and an HttpHeader. prefix. The
 * request address is a base address with a required path appended to it. MessageAdapterRouter
 * selects this adapter through CanHandle.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class ApiAdapter : IRequestAdapter
    {
        public bool CanHandle(string addressOrPort) => addressOrPort.Contains("8171");
        public string AdaptContent(string rawContent, bool omitRoot = false)
        {
            // Anything JToken.Parse accepts passes through unchanged, including a bare number or
            // quoted string. Only text that fails JSON parsing is treated as XML.
            if (!IsJsonString(rawContent))
            {
                try
                {
                    return XmlToJson(rawContent, omitRoot);
                }
                catch (Exception ex)
                {
                    // Any XML load or conversion failure surfaces as InvalidOperationException,
                    // with the original exception as the inner one.
                    throw new InvalidOperationException("Ошибка при преобразовании содержимого {MESSAGE_PRIMARY_CONTENT} в JSON", ex);
                }
            }
            else
            {
                return rawContent;
            }
        }

        public NameValueCollection GetHeaders(List<RemoteMessaging.MessageProperty> headers)
        {
            NameValueCollection headersCollection = new NameValueCollection();
            headersCollection.Add("Accept-Version", "1");

            foreach (var item in headers)
            {
                // Example: Authorization becomes HttpHeader.Authorization. SMEV4.Paths is matched
                // case-insensitively on its prefix and keeps its own name, as do entries with an
                // empty name or a null value.
                if (!string.IsNullOrEmpty(item.Name) && item.Value != null && !item.Name.StartsWith("SMEV4", StringComparison.OrdinalIgnoreCase))
                {
                    string name = "HttpHeader." + item.Name;
                    headersCollection.Add(name, item.Value);
                }
                else
                    headersCollection.Add(item.Name, item.Value);

            }

            return headersCollection;
        }

        /// <summary>
        /// Ignores the response text and returns the caller's guid as the query id.
        /// </summary>
        public string GettingQueryId(string responseText, string guid)
        {
            return guid;
        }

        public string ReplaceAdress(string mainAdress, string replaceAdress)
        {
            if (!String.IsNullOrWhiteSpace(replaceAdress))
            {
                // The two parts are joined with no separator, so any slash must already be in one
                // of them; a blank or whitespace path throws instead.
                return mainAdress + replaceAdress;
            }

            else
            {
                throw new InvalidOperationException("Не найден [SMEV4.Paths] в заголовках сообщения. ");
            }
        }

        private bool IsJsonString(string str)
        {
            try
            {
                var value = JToken.Parse(str);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        private string XmlToJson(string xmlString, bool omitRoot = false)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);

            // With omitRoot true the root element is dropped: a root a holding element b with text
            // 1 becomes {"b":"1"} rather than {"a":{"b":"1"}}.
            return JsonConvert.SerializeXmlNode(xmlDocument, Newtonsoft.Json.Formatting.None, omitRoot);
        }

        public string SetQueryName()
        {
            return "RequestApi";
        }

        public string SetResponseName()
        {
            return "ResponseApi";
        }
    }
}
