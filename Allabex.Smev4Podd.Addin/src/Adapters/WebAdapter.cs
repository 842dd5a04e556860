using System;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.DAO;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Channels;
using Allabex.Smev4Podd.Addin.Configuration;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    /// <summary>
    /// Адаптер подключения к внешнему веб-сервцису по прокси.
    /// </summary>
    public class WebAdapter : IWebAdapter
    {
        #region Fields

        readonly ChannelInfo _channelInfo;
        readonly IChannelStatus _channelStatus;
        readonly ILogger _logger;
        readonly Smev4PoddSettings _settings;
        /// <summary>
        /// One container is shared by every client this adapter opens, so cookies set by one
        /// response are sent on later requests.
        /// </summary>
        CookieContainer _cookieContainer;

        #endregion

        #region Properties

        /// <summary>
        /// Uri: адрес по которому работает канал (может меняться в процессе работы).
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Прокси-сервер.
        /// </summary>
        public IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Таймаут подключения.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Выполнять операцию Expect100Continue (см. HttpWebRequest).
        /// </summary>
        public bool Expect100Continue { get; set; } = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Инициализирует адаптер.
        /// </summary>
        /// <param name="channelInfo">Описание канала</param>
        /// <param name="status">Статус (состояние) канала</param>
        /// <param name="logger">Контроллер ведения журнала</param>
        /// <exception cref="NullReferenceException">Если "channelInfo", "status" или "logger" null</exception>
        public WebAdapter(ChannelInfo channelInfo, IChannelStatus status, ILogger logger)
        {
            _channelInfo = channelInfo ?? throw new NullReferenceException("channelInfo");
            _channelStatus = status ?? throw new NullReferenceException("status");
            _logger = logger ?? throw new NullReferenceException("logger");

            _cookieContainer = new CookieContainer();
            // A throwaway client is created only to copy its default timeout, so the adapter
            // starts with the same value a fresh client would use.
            using (var client = new Allabex.RemoteMessaging.Adapters.HttpClient())
            {
                Timeout = client.Timeout;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Отправить сообщение в бинарном виде.
        /// </summary>
        /// <param name="address">Адрес внешнего сервиса</param>
        /// <param name="request">Bin отправляемого сообщения</param>
        /// <param name="contentType">Тип содержимого сообщения</param>
        /// <param name="requestHeaders">Коллекция заголовков запроса.</param>
        /// <param name="responseHeaders">Коллекция свойств полученного ответа (Заголовки).</param>
        /// <param name="credentials">Параметры доступа.</param>
        /// <returns>Bin ответа</returns>
        /// <exception cref="Exception">Исключение веб-запроса</exception>
        public byte[] SendBin(string address, byte[] request, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders, ICredentials credentials = null)
        {
            // Set before the try so the out parameter is assigned even when the request throws.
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
                    // A null value here sends the request without credentials.
                    client.Credentials = credentials;

                    byte[] response = client.UploadData(address, request);
                    // The headers are copied before the client is disposed at the end of the using
                    // block.
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);

                    return response;
                }
            }
            catch (WebException ex)
            {
                // Only WebException is translated; any other exception propagates unchanged.
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Открыть соединение с внешним Web-у сервисом.
        /// </summary>
        /// <returns>HttpClient готовый к работе.</returns>
        HttpClient OpenConnection()
        {
            // A new client is built for each send from the current property values, so changes to
            // the proxy, timeout or Expect100Continue take effect on the next call.
            var webClient = new HttpClient
            {
                Proxy = WebProxy,
                Timeout = Timeout,
                Encoding = System.Text.Encoding.UTF8,
                CookieContainer = _cookieContainer,
                Expect100Continue = Expect100Continue
            };
            return webClient;
        }

        /// <summary>
        /// Парсинг (разбор) исключения с анализом типа исключения.
        /// </summary>
        /// <param name="ex">Исключение для разбора</param>
        /// <returns>Исключение соотвествующего типа (возможно внутреннее)</returns>
        Exception CatchWebException(WebException ex)
        {
            var httpEx = new HttpException(ex);

            // Only refused or closed connections become ConnectionException, so callers can treat
            // them as the service being unreachable. Other statuses, such as timeouts, come back
            // as HttpException.
            if (ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.ConnectionClosed)
                return new ConnectionException("Ошибка подключения к сервису.", httpEx);

            return httpEx;
        }

        #endregion
    }
}
