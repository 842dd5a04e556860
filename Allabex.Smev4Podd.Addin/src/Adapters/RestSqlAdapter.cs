/*
 * Adapts requests for endpoints matched by "8192": non-JSON text is wrapped in nested Query
 * objects and serialized, caller headers join a fixed Accept-Version header, address suffixes are
 * appended, and query_id is read from responses.
 */
using Allabex.Smev4Podd.Addin.Exchanges;
using Allabex.RemoteMessaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using static Allabex.Smev4Podd.Addin.Helpers.JsonHelper;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class RestSqlAdapter : IRequestAdapter
    {
        /// <summary>
        /// Plain substring test, so an address with port 18192 matches too.
        /// </summary>
        public bool CanHandle(string addressOrPort) => addressOrPort.Contains("8192");

        public string AdaptContent(string rawContent, bool omitRoot = false)
        {
            var rqContent = rawContent.Trim();
            // Trimmed text starting with a brace is passed through unchanged as JSON.
            if (rqContent.StartsWith("{")) return rqContent;

            var query = new Query<Query<string>>(new Query<string>(rqContent));
            return JsonConvert.SerializeObject(query);
        }

        public NameValueCollection GetHeaders(List<MessageProperty> headers)
        {
            var nvc = new NameValueCollection
            {                {
                    "Accept-Version", "1"
                },
                            };

            // Entries with an empty name or null value are skipped; a repeated name is kept under
            // one key by NameValueCollection.
            foreach (var item in headers)
                if (!string.IsNullOrEmpty(item.Name) && item.Value != null)
                {
                    nvc.Add(item.Name, item.Value);
                }

            return nvc;
        }

        public string ReplaceAdress(string mainAdress, string replaceAdress)
        {
            if (!string.IsNullOrWhiteSpace(replaceAdress))
            {
                return mainAdress + replaceAdress;
            }
            return mainAdress;
        }

        public string GettingQueryId(string responseText, string guid)
        {
            // Throws if the text is not a JSON object; a missing query_id yields null.
            var json = JObject.Parse(responseText);
            return json["query_id"]?.ToString();
        }


        public string SetQueryName() => "RequestQuery";
        public string SetResponseName() => "ResponseQuery";
    }
}
