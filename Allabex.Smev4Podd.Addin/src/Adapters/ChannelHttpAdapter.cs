/*
 * Posts a text body to a SMEV endpoint as UTF-8 JSON, using a new SmevHttpClient on each call, and
 * returns the raw HttpResponseMessage so the caller can read the status, headers and body. The
 * channel and client given to the constructor are only null-checked and stored, and disposing
 * drops the cookie container.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev4Podd.Addin;
using Allabex.Smev4Podd.Addin.Configuration;
using System.Text;
using System.Net.Http.Headers;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class ChannelHttpAdapter : IChannelHttpAdapter
    {
        private readonly ChannelInfo _channelInfo;
        private readonly IHttpClient _httpClient;
        private CookieContainer _cookieContainer;
        private bool _disposed;

        public ChannelHttpAdapter(ChannelInfo channelInfo, IHttpClient httpClient)
        {
            if (channelInfo == null) throw new ArgumentNullException("channelInfo");
            if (httpClient == null) throw new ArgumentNullException("httpClient");

            _channelInfo = channelInfo;
            _httpClient = httpClient;
            _cookieContainer = new CookieContainer();
        }

        public Uri Url { get; set; }

        public IWebProxy WebProxy { get; set; }

        public int Timeout { get; set; }

        public string CheckUrl { get; set; }

        public HttpResponseMessage SendMessageToSmev(string content, NameValueCollection inHeaders, string replaceUrl = null, NameValueCollection query = null)
        {
            HttpResponseMessage httpWebResponse;

            try
            {
                SmevHttpClient smevHttpClient = new SmevHttpClient();
                smevHttpClient.WebProxy = WebProxy;
                string contentType = "application/json";

                // A caller that passes null gets a single Accept-Version: 1 header. An empty
                // collection sends no extra headers, and that is what MessageReceiver passes when
                // a message has no HttpHeader.* properties.
                if (inHeaders == null)
                    inHeaders = new NameValueCollection()
                                    {
                                        { "Accept-Version", "1" }
                                    };
                foreach (string header in inHeaders)
                {
                    string headerValue = inHeaders[header];
                    smevHttpClient.AddRequestHeader(header, headerValue);
                }
                // A non-null replaceUrl takes precedence over Url and must be absolute for the Uri
                // constructor to accept it.
                Uri uri = replaceUrl != null ? new Uri(replaceUrl) : Url;
                StringContent stringContent = new StringContent(content, Encoding.UTF8);
                // Setting ContentType here replaces the text/plain; charset=utf-8 type that
                // StringContent sets, so the request goes out as application/json with no charset
                // parameter.
                stringContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                // Blocking on Result means the calling thread waits for the whole response.
                httpWebResponse = smevHttpClient.PostAsync(uri.ToString(), stringContent).Result;
            }
            catch (WebException ex)
            {
                throw ex;
            }

            return httpWebResponse;
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The _disposed flag makes repeated calls harmless. The finalizer path passes false and so
        /// leaves the container untouched.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                _cookieContainer = null;
            }
            _disposed = true;
        }

        ~ChannelHttpAdapter()
        {
            Dispose(false);
        }
    }
}
