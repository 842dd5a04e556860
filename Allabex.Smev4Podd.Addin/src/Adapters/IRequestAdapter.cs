/*
 * Describes a request strategy per endpoint: CanHandle picks an implementation by address or port,
 * and the other members shape content, headers, target address, query names and query id
 * extraction.
 */
using Allabex.RemoteMessaging;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public interface IRequestAdapter
    {
        string AdaptContent(string rawContent, bool omitRoot);
        NameValueCollection GetHeaders(List<MessageProperty> headers);
        bool CanHandle(string addressOrPort);
        string ReplaceAdress(string mainAdress, string replace);
        string GettingQueryId(string responseText, string guid);
        string SetQueryName();
        string SetResponseName();
    }
}
