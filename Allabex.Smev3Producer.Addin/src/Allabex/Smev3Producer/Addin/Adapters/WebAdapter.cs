using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Text;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;

namespace Allabex.Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Представляет адаптер для доступа к Web сервису
    /// </summary>
    public class WebAdapter : IDisposable
    {
        /// <summary>
        /// One container is shared by every client this adapter opens, so cookies set by one
        /// response are sent with later requests.
        /// </summary>
        private CookieContainer _cookieContainer;

        private ServiceChannel _channel;

        /// <summary>
        /// Stays null unless the channel setting HttpTrustAll is on. In that case every server
        /// certificate is accepted.
        /// </summary>
        private RemoteCertificateValidationCallback _certificateValidation = null;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="channel">Канал сервиса</param>
        public WebAdapter(ServiceChannel channel)
        {
            _channel = channel;
            _cookieContainer = new CookieContainer();
            if (channel.Settings.HttpTrustAll)
                _certificateValidation = (sender, certificate, chain, sslPolicyErrors) => true;

            // A throwaway client is built only to copy its default timeout, so Timeout starts at
            // the same value a fresh client would use.
            using (var client = new HttpClient(_certificateValidation))
            {
                Timeout = client.Timeout;
            }

            // This starts from the environment-wide value. It can be changed per adapter before a
            // call.
            Expect100Continue = Allabex.RemoteMessaging.Services.ServiceEnvironment.Expect100Continue;
        }

        /// <summary>
        /// Прокси для подключения
        /// </summary>
        public IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Время ожидания ответа от сервиса (в мс)
        /// </summary>
        public int Timeout { get; set; }

        public bool Expect100Continue { get; set; }

        /// <summary>
        /// Выполняет отправку текстового запроса для получения текстового ответа
        /// </summary>
        /// <param name="contentType">HTTP заголовок типа контента</param>
        /// <param name="credentials">Данные для сетевой авторизации или null, если авторизация не требуется</param>
        /// <returns>Ответ сервиса</returns>
        public string SendText(string address, string request, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders,
                               ICredentials credentials = null)
        {
            // Null or empty text is rejected before any connection is opened.
            if (string.IsNullOrEmpty(request))
                throw new ArgumentException("Отсутствует текст запроса", "request");

            // Reset first, so the caller's variable holds null rather than old headers if the
            // request throws.
            responseHeaders = null;
            try
            {
                // Each call builds and disposes its own client. Headers, content type and
                // credentials therefore never carry over between calls.
                using (var client = OpenConnection())
                {
                    if (requestHeaders != null)
                        client.Headers.Add(requestHeaders);

                    if(contentType!=null)
                        client.ContentType = contentType;

                    client.PreAuthenticate = true;
                    // Null means no network authorization is used.
                    client.Credentials = credentials;
                    var result = client.UploadString(address, request);
                    // The headers are copied before the client is disposed at the end of the using
                    // block.
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);
                    return result;
                }
            }
            catch (WebException ex)
            {
                // Every WebException is rethrown in wrapped form. Other exception types pass
                // through unchanged.
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет загрузку текста с сервиса
        /// </summary>
        /// <param name="contentType">HTTP заголовок типа контента</param>
        /// <param name="credentials">Данные для сетевой авторизации или null, если авторизация не требуется</param>
        /// <returns>Ответ сервиса</returns>
        public string DownloadText(string address, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders,
                                   ICredentials credentials = null)
        {
            responseHeaders = null;
            try
            {
                using (var client = OpenConnection())
                {
                    if (requestHeaders != null)
                        client.Headers.Add(requestHeaders);

                    if (contentType != null)
                        client.ContentType = contentType;

                    client.PreAuthenticate = true;
                    client.Credentials = credentials;

                    var result = client.DownloadString(address);
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);
                    return result;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет отправку бинарного запроса для получения бинарного ответа
        /// </summary>
        /// <param name="contentType">HTTP заголовок типа контента</param>
        /// <param name="credentials">Данные для сетевой авторизации или null, если авторизация не требуется</param>
        /// <returns>Ответ сервиса</returns>
        public byte[] SendBin(string address, byte[] request, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders,
                              ICredentials credentials = null)
        {
            responseHeaders = null;
            try
            {
                using (var client = OpenConnection())
                {
                    if (requestHeaders != null)
                        client.Headers.Add(requestHeaders);

                    if (contentType != null)
                        client.ContentType = contentType;

                    client.PreAuthenticate = true;
                    client.Credentials = credentials;

                    var result = client.UploadData(address, request);
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);
                    return result;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет загрузку бинарных данных 
        /// </summary>
        /// <param name="contentType">HTTP заголовок типа контента</param>
        /// <param name="credentials">Данные для сетевой авторизации или null, если авторизация не требуется</param>
        /// <returns>Ответ сервиса</returns>
        public byte[] DownloadBin(string address, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders,
                                  ICredentials credentials = null)
        {
            responseHeaders = null;
            try
            {
                using (var client = OpenConnection())
                {
                    if (requestHeaders != null)
                        client.Headers.Add(requestHeaders);

                    if (contentType != null)
                        client.ContentType = contentType;

                    client.PreAuthenticate = true;
                    client.Credentials = credentials;

                    var result = client.DownloadData(address);
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);
                    return result;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Proxy, timeout and the Expect100Continue flag are read at each call, so a change to
        /// these properties applies from the next request.
        /// </summary>
        private HttpClient OpenConnection()
        {
            var client = new HttpClient(_certificateValidation)
                {
                    Proxy = WebProxy,
                    Timeout = Timeout,
                    Encoding = Encoding.UTF8,
                    CookieContainer = _cookieContainer,
                    Expect100Continue = Expect100Continue
                };

            return client;
        }

        /// <summary>
        /// Connection-level failures come back as ConnectionException with the HttpException
        /// inside. Any other status is returned as the HttpException itself. This lets callers tell
        /// an unreachable service apart from an error the service returned.
        /// </summary>
        private Exception CatchWebException(WebException ex)
        {
            var webEx = new HttpException(ex);
            if (ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.ConnectionClosed)
            {
                return new ConnectionException("Ошибка подключения к сервису.", webEx);
            }

            return webEx;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Cleared on every Dispose call, including repeated ones.
            _channel = null;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;

        /// <summary>
        /// The disposing flag is false when called from the finalizer. In that case only the flag
        /// below is set and no fields are touched.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    _cookieContainer = null;
                }
            }
            // Set unconditionally, so any later call is a no-op.
            _disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        ~WebAdapter()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }

        #endregion
    }
}
