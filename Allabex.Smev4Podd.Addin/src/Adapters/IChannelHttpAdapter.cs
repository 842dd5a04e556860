using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    /// <summary>
    /// Contract for a channel that posts string content to Smev and returns the raw HTTP response.
    /// </summary>
    public interface IChannelHttpAdapter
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
        /// Таймаут подключения.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// Адрес проверки состояния Smev.
        /// </summary>
        string CheckUrl { get; set; }

        /// <summary>
        /// Отправит сообщение по адресу.
        /// </summary>
        /// <param name="content">Сообшение.</param>
        /// <param name="inOutHeaders">Хидеры в которые добавится то, что получено и отправляется в send и то что вернется в реквесте.</param>
        /// <param name="replaceUrl">Строка на которую зименится изначальный адрес для отправки. По умолчанию null.</param>
        /// <param name="query">Параметры запроса. По умолчанию null.</param>
        HttpResponseMessage SendMessageToSmev(string content, NameValueCollection inOutHeaders, string replaceUrl = null, NameValueCollection query = null);
    }
}
