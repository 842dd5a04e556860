using System;
using System.Collections.Specialized;
using System.Net;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    /// <summary>
    /// Адаптер отправки сообщеий по http
    /// </summary>
    public interface IWebAdapter
    {
        /// <summary>
        /// Uri: адрес по которому работает канал (может меняться в процессе работы).
        /// </summary>
        Uri Url { get; set; }

        /// <summary>
        /// Прокси-сервер.
        /// </summary>
        IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Sends raw bytes and returns the raw response bytes. Response headers are passed back
        /// through the out parameter.
        /// </summary>
        byte[] SendBin(string address, byte[] request, string contentType, NameValueCollection requestHeaders, out NameValueCollection responseHeaders, ICredentials credentials = null);
    }
}
