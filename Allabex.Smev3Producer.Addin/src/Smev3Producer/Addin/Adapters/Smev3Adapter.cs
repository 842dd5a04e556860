using System;
using System.Text;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Properties;
using System.Net;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Adapters;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;
using System.Web;
using HttpException = Allabex.RemoteMessaging.Adapters.HttpException;

namespace Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Each call opens a new client, but all of them share one cookie container, so cookies set by
    /// one response go out with later requests from the same adapter.
    /// </summary>
    public class Smev3Adapter : IDisposable
    {
        #region Конструкторы

        /// <summary>
        /// Создает новый экземпляр адаптера СМЭВ.
        /// </summary>
        public Smev3Adapter()
        {
            // Created once per adapter and handed to every client built in OpenConnection. This is
            // what carries cookies from one call to the next.
            cookieContainer = new CookieContainer();

            // A temporary client is created only to read its default timeout. Timeout therefore
            // starts at that client's value unless it is set later.
            using (var http = new HttpClient())
                Timeout = http.Timeout;

            // Read from the service environment once, at construction. Later changes to that
            // setting do not reach an adapter that already exists.
            Expect100Continue = ServiceEnvironment.Expect100Continue;
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Возвращает или устанавливает адрес сервиса СМЭВ.
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Возвращает или устанавливает прокси сервера для выхода в сеть.
        /// </summary>
        public IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Возвращает или устанавливает время в миллисекундах ожидания между передачей запроса и получением ответа от сервиса СМЭВ.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Возвращает или устанавливает значение, отражающее участвует ли заголовок 'Expect' при http-запросах.
        /// Значение false позволяет избежать проблем с задержкой и таймаутами.
        /// </summary>
        public bool Expect100Continue { get; set; }

        /// <summary>
        /// Возвращает или устанавливает значение HTTP-заголовка SOAPAction для операции отправки сообщения.
        /// </summary>
        public string SendAction { get; set; }

        /// <summary>
        /// Возвращает или устанавливает значение HTTP-заголовка SOAPAction для операции получения сообщения.
        /// </summary>
        public string GetAction { get; set; }

        /// <summary>
        /// Возвращает или устанавливает значение HTTP-заголовка SOAPAction для операции подтверждения получения сообщения.
        /// </summary>
        public string AckAction { get; set; }
        #endregion

        #region Методы

        /// <summary>
        /// Проверяет работоспособность сервиса СМЭВ.
        /// </summary>
        public void TestConnect()
        {
            GetServiceWsdl();
        }

        /// <summary>
        /// Получает описание сервиса в формате WSDL.<br/>
        /// Данный метод используется при проверке работоспособности сервиса в методе <see cref="TestConnect"/>.
        /// </summary>
        /// <returns>Описание сервиса в формате WSDL</returns>
        public string GetServiceWsdl()
        {
            var queryParams = new NameValueCollection();
            queryParams.Add("wsdl", null);

            var uri = ServiceAddress(queryParams);

            try
            {
                using (var http = OpenConnection())
                    return http.DownloadString(uri);
            }
            catch (WebException ex)
            {
                // A WebException never leaves this method raw. A connect failure becomes
                // ConnectionException, and anything else becomes HttpException.
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет обработку SOAP-сообщения.
        /// </summary>
        /// <param name="soapXml">SOAP-сообщение.</param>
        /// <returns>SOAP-сообщение-ответ.</returns>
        /// <exception cref="TimeoutException">При ожидании получения ответа от сервиса СМЭВ превышен таймаут.</exception>
        /// <exception cref="ConnectionException">Ошибка при подключении к сервису СМЭВ.</exception>
        /// <exception cref="HttpException">Ошибка протокола передачи данных.</exception>
        public string SendMessage(String soapXml)
        {
            NameValueCollection responseHeaders;
            return SendMessage(soapXml, null, out responseHeaders);
        }

        /// <summary>
        /// Выполняет обработку SOAP-сообщения.
        /// </summary>
        /// <param name="soapXml">SOAP-сообщение.</param>
        /// <param name="requestHeaders">HTTP-заголовки запроса.</param>
        /// <param name="responseHeaders">HTTP-заголовки ответа.</param>
        /// <returns>SOAP-сообщение-ответ.</returns>
        /// <exception cref="TimeoutException">При ожидании получения ответа от сервиса СМЭВ превышен таймаут.</exception>
        /// <exception cref="ConnectionException">Ошибка при подключении к сервису СМЭВ.</exception>
        /// <exception cref="HttpException">Ошибка протокола передачи данных.</exception>
        public string SendMessage(String soapXml, NameValueCollection requestHeaders, out NameValueCollection responseHeaders)
        {
            // A null or empty body is rejected before any network call is made.
            if (String.IsNullOrEmpty(soapXml))
                throw new ArgumentException("Отсутствует текст SOAP запроса.", "soapXml");

            responseHeaders = null;

            var uri = ServiceAddress();

            try
            {
                using (var http = OpenConnection())
                {
                    if (requestHeaders != null)
                        http.Headers.Add(requestHeaders);

                    http.ContentType = "text/xml; charset=utf-8";
                    var response = http.UploadString(uri, soapXml);

                    // Copied into a standalone collection so the caller still has the headers
                    // after the client is disposed at the end of the using block.
                    responseHeaders = new NameValueCollection();
                    responseHeaders.Add(http.ResponseHeaders);

                    return response;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Byte-level counterpart of SendMessage, with the same header handling, content type and
        /// exception mapping; the body goes out and comes back as raw bytes.
        /// </summary>
        public byte[] SendBinMessage(byte[] soapData, NameValueCollection requestHeaders, out NameValueCollection responseHeaders)
        {
            responseHeaders = null;

            var uri = ServiceAddress();

            try
            {
                using (var http = OpenConnection())
                {
                    if (requestHeaders != null)
                        http.Headers.Add(requestHeaders);

                    // The declared content type is UTF-8 XML, so soapData is expected to be UTF-8
                    // encoded XML.
                    http.ContentType = "text/xml; charset=utf-8";
                    var response = http.UploadData(uri, soapData);

                    responseHeaders = new NameValueCollection();
                    responseHeaders.Add(http.ResponseHeaders);

                    return response;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет операцию 'SendRequest' сервиса СМЭВ.
        /// </summary>
        /// <param name="soapXml">SOAP-сообщение.</param>
        /// <param name="responseHeaders">HTTP-заголовки ответа.</param>
        /// <returns>Результат обработки SOAP-сообщения.</returns>
        /// <exception cref="TimeoutException">При ожидании получения ответа от сервиса СМЭВ превышен &lt;timeout&gt;указанный в файле конфигурации&lt;/timeout&gt;.</exception>
        /// <exception cref="ConnectionException">Ошибка при подключении к сервису СМЭВ.</exception>
        /// <exception cref="HttpException">Ошибка протокола передачи данных.</exception>
        public string SendRequest(string soapXml, out NameValueCollection responseHeaders)
        {
            var requestHeaders = new NameValueCollection();
            // The three operations share one endpoint and one SendMessage path. Only this
            // SOAPAction header tells them apart.
            requestHeaders.Add("SOAPAction", SendAction);

            return SendMessage(soapXml, requestHeaders, out responseHeaders);
        }

        /// <summary>
        /// Выполняет операцию 'GetResponse' сервиса СМЭВ.
        /// </summary>
        /// <param name="soapXml">SOAP-сообщение.</param>
        /// <param name="responseHeaders">HTTP-заголовки ответа.</param>
        /// <returns>Результат обработки SOAP-сообщения.</returns>
        /// <exception cref="TimeoutException">При ожидании получения ответа от сервиса СМЭВ превышен &lt;timeout&gt;указанный в файле конфигурации&lt;/timeout&gt;.</exception>
        /// <exception cref="ConnectionException">Ошибка при подключении к сервису СМЭВ.</exception>
        /// <exception cref="HttpException">Ошибка протокола передачи данных.</exception>
        public string GetResponse(string soapXml, out NameValueCollection responseHeaders)
        {
            var requestHeaders = new NameValueCollection();
            requestHeaders.Add("SOAPAction", GetAction);

            return SendMessage(soapXml, requestHeaders, out responseHeaders);
        }

        /// <summary>
        /// Выполняет операцию 'Ack' сервиса СМЭВ.
        /// </summary>
        /// <param name="soapXml">SOAP-сообщение.</param>
        /// <param name="responseHeaders">HTTP-заголовки ответа.</param>
        /// <returns>Результат обработки SOAP-сообщения.</returns>
        /// <exception cref="TimeoutException">При ожидании получения ответа от сервиса СМЭВ превышен &lt;timeout&gt;указанный в файле конфигурации&lt;/timeout&gt;.</exception>
        /// <exception cref="ConnectionException">Ошибка при подключении к сервису СМЭВ.</exception>
        /// <exception cref="HttpException">Ошибка протокола передачи данных.</exception>
        public string Ack(string soapXml, out NameValueCollection responseHeaders)
        {
            var requestHeaders = new NameValueCollection();
            requestHeaders.Add("SOAPAction", AckAction);

            return SendMessage(soapXml, requestHeaders, out responseHeaders);
        }

        /// <summary>
        /// Возвращает строковое представление .NET-подключения к сервису СМЭВ.
        /// </summary>
        /// <returns>Источник данных .NET-подключения к сервису СМЭВ.</returns>
        public override string ToString()
        {
            // Throws NullReferenceException while Url is unset.
            return Url.ToString();
        }

        #endregion

        #region Закрытая часть

        /// <summary>
        /// Возвращает адрес сервиса СМЭВ без параметров запроса.
        /// </summary>
        /// <returns>Адрес сервиса СМЭВ.</returns>
        Uri ServiceAddress()
        {
            return ServiceAddress(null);
        }

        /// <summary>
        /// Возвращает адрес сервиса СМЭВ с указанными параметрами запроса.
        /// </summary>
        /// <param name="queryParams">Параметры запроса.</param>
        /// <returns>Адрес сервиса СМЭВ.</returns>
        Uri ServiceAddress(NameValueCollection queryParams)
        {
            // Checked on every call, so Url can be changed between calls and each request uses the
            // current value.
            if (Url == null)
                throw new ArgumentNullException("Url", "Не задан Url.");

            // UriBuilder keeps the configured path. Any query already in Url is replaced when
            // queryParams is given and kept when it is not.
            var uriBuilder = new UriBuilder(Url);

            if (queryParams != null)
            {
                var query = "?";

                // A key with a value becomes key=encoded value, and a key without one becomes a
                // bare key; each piece ends in '&'. Keys themselves are not encoded. For example,
                // {wsdl: null, a: "x y"} builds "?wsdl&a=x+y&".
                foreach (string key in queryParams.Keys)
                {
                    var value = queryParams[key];

                    if (!string.IsNullOrEmpty(value))
                        query += string.Format("{0}={1}&", key, HttpUtility.UrlEncode(value));
                    else
                        query += string.Format("{0}&", key);
                }

                // Trimming removes the leading '?' and the trailing '&', so "?wsdl&" becomes
                // "wsdl". An empty collection leaves only "?", which trims to an empty query.
                uriBuilder.Query = query.Trim('?', '&', '=');
            }

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Открывает .NET-подключение к сервису СМЭВ.
        /// </summary>
        /// <returns>.NET-подключение к сервису СМЭВ.</returns>
        HttpClient OpenConnection()
        {
            // Proxy, timeout and Expect100Continue are read at call time, so property changes
            // apply from the next request onward. Only cookieContainer is shared between clients.
            return new HttpClient()
            {
                Proxy = WebProxy,
                Timeout = Timeout,
                Encoding = Encoding.UTF8,
                CookieContainer = cookieContainer,
                Expect100Continue = Expect100Continue
            };
        }

        /// <summary>
        /// Декодирует webException для отправки сообщения в СМЭВ.
        /// </summary>
        /// <param name="ex">Исключение для декодирования.</param>
        /// <returns>Декодированную webException.</returns>
        Exception CatchWebException(WebException ex)
        {
            // Every WebException is wrapped in HttpException. A connect failure or a closed
            // connection is wrapped once more, in ConnectionException.
            var httpEx = new HttpException(ex);

            if (ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.ConnectionClosed)
                return new ConnectionException("Ошибка подключения к сервису СМЭВ.", httpEx);
            else
                return httpEx;
        }

        #endregion

        #region Реализация интерфейса IDisposable

        private CookieContainer cookieContainer;

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            if (disposing)
            {
                // Dispose only drops the cookie container reference. A second call returns early
                // because of the disposed flag.
                this.cookieContainer = null;
            }

            this.disposed = true;
        }

        /// <summary>
        /// The finalizer passes false, so it leaves cookieContainer untouched. SuppressFinalize in
        /// Dispose skips this finalizer after explicit disposal.
        /// </summary>
        ~Smev3Adapter()
        {
            Dispose(false);
        } 

        #endregion
    }
}
