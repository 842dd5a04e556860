/*
 * Abstracts an HTTP client with a settable proxy, asynchronous posting of string content, and
 * header addition.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Allabex.Smev4Podd.Addin
{
    public interface IHttpClient
    {
        System.Net.IWebProxy WebProxy { get; set; }
        
        Task<HttpResponseMessage> PostAsync(string requestUri, StringContent contentString);

        Task AddRequestHeader(string key, string value);
    }
}
