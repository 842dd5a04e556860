using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Lib;
using Allabex.RemoteMessaging.Services;

namespace Allabex.Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Представляет адаптер СМЭВ 3
    /// </summary>
    public class Smev3Adapter : IDisposable
    {
        private CookieContainer _cookieContainer;

        /// <summary>
        /// Конструктор
        /// </summary>
        public Smev3Adapter()
        {
            _cookieContainer = new CookieContainer();

            using (var client = new HttpClient())
            {
                Timeout = client.Timeout;
            }

            Expect100Continue = ServiceEnvironment.Expect100Continue;
        }

        /// <summary>
        /// Идентификатор подключения
        /// </summary>
        public Uri Url { get; set; }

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
        /// Заголовок SOAPAction для отправки запроса
        /// </summary>
        public string SendAction { get; set; }

        /// <summary>
        /// Заголовок SOAPAction для получения запроса
        /// </summary>
        public string GetAction { get; set; }

        /// <summary>
        /// Заголовок SOAPAction для подтверждения запроса
        /// </summary>
        public string AckAction { get; set; }

        /// <summary>
        /// Метод может быть использован клиентом для пробы доступа к сервису СМЭВ
        /// </summary>
        public void TestConnect(string wsdl)
        {
            GetServiceWsdl(wsdl);
        }

        /// <summary>
        /// Выполняет запрос WSDL описания сервиса. 
        /// Если ссылка на WSDL не задана, запрос выполняется по адресу сервиса с параметром wsdl.
        /// </summary>
        public string GetServiceWsdl(string wsdl)
        {
            // определяем строку запроса для получения wsdl
            var queryParams = new NameValueCollection {{"wsdl", null}};

            Uri uriAddress = null;
            if (string.IsNullOrEmpty(wsdl))
            {
                // не задана ссылка для загрузки wsdl
                uriAddress = ServiceAddress(queryParams);
            }
            else
            {
                uriAddress = new UriBuilder(wsdl).Uri;
            }

            try
            {
                // отправка запроса
                using (var client = OpenConnection())
                {
                    return client.DownloadString(uriAddress);
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        /// <summary>
        /// Выполняет отправку SOAP запроса
        /// </summary>
        /// <param name="soapXml">Текст SOAP запроса</param>
        public string SendMessage(string soapXml, string wsdl, ref NameValueCollection requestHeaders,
                                  out NameValueCollection responseHeaders)
        {
            if (string.IsNullOrEmpty(soapXml))
                throw new ArgumentException("Отсутствует текст SOAP запроса.", "soapXml");

            responseHeaders = null;
            var uriAddress = ServiceAddress();

            try
            {
                // отправка запроса
                using (var client = OpenConnection())
                {
                    var contentType = "text/xml; charset=utf-8";
                    if (requestHeaders != null)
                    {
                        string contentTypeStr;
                        if ((contentTypeStr = requestHeaders.Get("Content-Type")) != null)
                            contentType = contentTypeStr;

                        client.Headers.Add(requestHeaders);
                    }

                    client.ContentType = contentType;
                    var result = client.UploadString(uriAddress, soapXml);

                    requestHeaders = new NameValueCollection(client.Headers);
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
        /// Выполняет отправку SOAP запроса
        /// </summary>
        /// <param name="soapData">SOAP запрос</param>
        /// <param name="wsdl">Ссылка на WSDL</param>
        /// <param name="requestHeaders">Заголовки для запроса</param>
        /// <param name="reliable">Токен управления ожиданием при дисконекте</param>
        public byte[] SendBinMessage(byte[] soapData, string wsdl, ref NameValueCollection requestHeaders, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            responseHeaders = null;
            var uriAddress = ServiceAddress();

            try
            {
                // отправка запроса
                using (var client = OpenConnection())
                {
                    var contentType = "text/xml; charset=utf-8";
                    if (requestHeaders != null)
                    {
                        string contentTypeStr;
                        if ((contentTypeStr = requestHeaders.Get("Content-Type")) != null)
                            contentType = contentTypeStr;

                        client.Headers.Add(requestHeaders);
                    }

                    client.ContentType = contentType;
                    var result = client.UploadData(uriAddress, soapData);

                    requestHeaders = new NameValueCollection(client.Headers);
                    responseHeaders = new NameValueCollection(client.ResponseHeaders);
                    return result;
                }
            }
            catch (WebException ex)
            {
                throw CatchWebException(ex);
            }
        }

        public override string ToString()
        {
            return Url.ToString();
        }

        private Uri ServiceAddress()
        {
            return ServiceAddress(null);
        }

        private Uri ServiceAddress(NameValueCollection queryParams)
        {
            if (Url == null)
                throw new ArgumentNullException("Url", "Не задан Url.");

            var uriBuilder = new UriBuilder(Url);

            // формируем строку запроса (если параметры заданы)
            if (queryParams != null)
            {
                var queryString = "?";
                foreach (string key in queryParams.Keys)
                {
                    var param = queryParams[key];
                    if (!string.IsNullOrEmpty(param))
                        queryString += string.Format("{0}={1}&", key, System.Web.HttpUtility.UrlEncode(param));
                    else
                        queryString += string.Format("{0}&", key);
                }

                uriBuilder.Query = queryString.Trim('?', '&', '=');
            }

            return uriBuilder.Uri;
        }

        private HttpClient OpenConnection()
        {
            var client = new HttpClient();
            client.Proxy = WebProxy;
            client.Timeout = Timeout;
            client.Encoding = Encoding.UTF8;
            client.CookieContainer = _cookieContainer;
            client.Expect100Continue = Expect100Continue;
            return client;
        }

        private Exception CatchWebException(WebException ex)
        {
            var webEx = new HttpException(ex);
            if (ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.ConnectionClosed)
            {
                return new ConnectionException("Ошибка подключения к сервису СМЭВ.", webEx);
            }

            return webEx;
        }

        #region IDisposable Members

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    _cookieContainer = null;
                }
            }
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        ~Smev3Adapter()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }

        #endregion
    }

    /// <summary>
    /// Представляет методы-расширения для Smev3Adapter
    /// </summary>
    public static class Smev3AdapterExtensions
    {
        /// <summary>
        /// Ожидает подключения к сервису СМЭВ.
        /// </summary>
        public static void WaitConnection(this Smev3Adapter adapter, string wsdl, ReliableToken reliable)
        {
            using (var waiting = new WaitingToken(reliable))
            {
                var task = Task.Factory.StartNew(() =>
                {
                    Exception error = null;
                    while (!waiting.CancelToken.IsCancellationRequested && !adapter.TryConnect(wsdl, out error))
                    {
                        Thread.Sleep(1000);
                    }

                    return error;
                }, waiting.CancelToken);

                try
                {
                    var completed = task.Wait((int)waiting.Timeout.TotalMilliseconds, waiting.CancelToken);
                    if (!completed)
                        throw new TimeoutException(string.Format("Не удалось установить подключение за требуемое время {0}.", waiting.Timeout));

                    if (task.Result != null)
                        throw task.Result;
                }
                finally
                {
                    if (task.IsCompleted) task.Dispose();
                }
            }
        }

        /// <summary>
        /// Подключиться к сервису СМЭВ.
        /// </summary>
        /// <returns>true, если подключение установлено.</returns>
        public static bool TryConnect(this Smev3Adapter adapter, string wsdl, out Exception error)
        {
            error = null;
            try
            {
                adapter.TestConnect(wsdl);
                return true;
            }
            catch (Exception e)
            {
                error = e;
                return false;
            }
        }

        /// <summary>
        /// Выполняет отправку SOAP запроса
        /// с токеном ожидания
        /// </summary>
        /// <param name="soapXml">Текст SOAP запроса</param>
        public static string SendMessage(this Smev3Adapter adapter, string soapXml, string wsdl, ref NameValueCollection requestHeaders, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            try
            {
                return adapter.SendMessage(soapXml, wsdl, ref requestHeaders, out responseHeaders);
            }
            catch (Exception e)
            {
                // произошла ошибка отправки сообщения - проверка включенности повторной отправки
                if (reliable.Enabled && !reliable.IsCancellationRequested)
                {
                    var connectionError = e.Find<ConnectionException>();

                    if(connectionError!=null)
                    {
                        // ожидание восстановления соединения с сервисом СМЭВ
                        adapter.WaitConnection(wsdl, reliable);

                        return adapter.SendMessage(soapXml, wsdl, ref requestHeaders, reliable, out responseHeaders);
                    }
                }

                // повторная отправка не разрешена или возникла доменная ошибка
                throw;
            }
        }

        /// <summary>
        /// Выполняет отправку SOAP запроса
        /// </summary>
        /// <param name="wsdl">Ссылка на WSDL</param>
        /// <param name="soapData">SOAP запрос</param>
        /// <param name="requestHeaders">Заголовки для запроса</param>
        /// <param name="reliable">Токен управления ожиданием при дисконекте</param>
        public static byte[] SendBinMessage(this Smev3Adapter adapter, string wsdl, byte[] soapData, ref NameValueCollection requestHeaders, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            try
            {
                return adapter.SendBinMessage(soapData, wsdl, ref requestHeaders, reliable, out responseHeaders);
            }
            catch (Exception e)
            {
                // произошла ошибка отправки сообщения - проверка включенности повторной отправки
                if (reliable.Enabled && !reliable.IsCancellationRequested)
                {
                    var connectionError = e.Find<ConnectionException>();

                    if (connectionError != null)
                    {
                        // ожидание восстановления соединения с сервисом СМЭВ
                        adapter.WaitConnection(wsdl, reliable);

                        return adapter.SendBinMessage(soapData, wsdl, ref requestHeaders, reliable, out responseHeaders);
                    }
                }

                // повторная отправка не разрешена или возникла доменная ошибка
                throw;
            }
        }
    }
}
