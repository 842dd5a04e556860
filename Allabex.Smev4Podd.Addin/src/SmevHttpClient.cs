/*
 * Wraps one HttpClient and its handler so the channel can set a proxy, add default headers and
 * post string content.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Allabex.Smev4Podd.Addin
{
    public class SmevHttpClient : IHttpClient
    {
        // The handler is kept, so a proxy set after construction reaches it.
        public IWebProxy WebProxy { get => _handler.Proxy; set => _handler.Proxy = value; }
        public int Timeout { get; set; }

        /// <summary>
        /// HttpClientHandler rejects property changes after its first request, so WebProxy must be
        /// set before the first post.
        /// </summary>
        private HttpClientHandler _handler;
        private HttpClient _httpClient;
        public SmevHttpClient()
        {
            _handler = new HttpClientHandler();

            _httpClient = new HttpClient(_handler);
        }

        public virtual Task AddRequestHeader(string key, string value)
        {
            // Default headers go on every later request from this instance. Adding the same key
            // again adds a second value.
            _httpClient.DefaultRequestHeaders.Add(key, value);
            return Task.CompletedTask;
        }

        public virtual async Task<HttpResponseMessage> PostAsync(string requestUri, StringContent contentString)
        {
            try
            {
                return await _httpClient.PostAsync(requestUri, contentString);
            }
            catch (Exception ex)
            {
                // Any failure reaches callers as a WebException carrying the original message.
                throw new WebException(ex.Message);
            }
        }
    }
}
