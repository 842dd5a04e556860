/*
 * Abstracts asynchronous posting of string content to a URI and adding request headers.
 */
using System.Threading.Tasks;
using System.Net.Http;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public interface IHttpAdapter
    {
        Task<HttpResponseMessage> Post(string requestUri, StringContent contentString);

        Task AddRequestHeader(string key, string value);
    }
}
