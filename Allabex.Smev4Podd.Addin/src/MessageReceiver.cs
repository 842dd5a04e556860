/*
 * Takes messages from the channel, sends each one's primary content to a SMEV endpoint over HTTP
 * and turns the reply into a new, correlated response message. The endpoint's port selects an
 * adapter from MessageAdapterRouter. That adapter reshapes the body, picks the request path, names
 * the request and the response and extracts the query id from the reply. The outgoing message
 * moves through RECEIVING to COMPLETED or ERROR and is saved at each stage. The response message
 * carries the HTTP headers and status as properties and the body as JSON, or as XML when
 * conversion is on. A separate set of timers is started by StartRequestSmevMessages and stopped
 * through the cancellation token.
 */
using Allabex.IntegrationService;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Adapters;
using Allabex.Smev4Podd.Addin.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Timers;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.IO;

namespace Allabex.Smev4Podd.Addin
{
    /// <summary>
    /// Приемник сообщений.
    /// </summary>
    public class MessageReceiver : MessageReceiverBase<ServiceChannel>
    {
        private readonly ChannelInfo _channelInfo;
        private ReliableToken cancelToken;
        private ChannelHttpAdapter _httpAdapter;
        private readonly Smev4PoddSettings _channelSettings;
        private readonly ServiceChannel _channel;
        private readonly ILogger _logger;
        private bool started;

        private class ValueTimer : Timer
        {
            public string[] Selector;
        }

        private List<ValueTimer> requestTimers;
        private double requestTimerInterval;

        public MessageReceiver(ServiceChannel channel, ChannelInfo channelInfo, ILogger logger)
            : base(channel)
        {
            _channelInfo = channelInfo ?? throw new ArgumentNullException("channelInfo");            
            _logger = logger ?? throw new ArgumentNullException("logger");
            _channelSettings = new Smev4PoddSettings(channelInfo.Properties);
        }

        /// <summary>
        /// Запущен на выполнение.
        /// </summary>
        public bool IsStarted => started;

        /// <summary>
        /// Обработчик входящих сообщений от СПП - настраивается, если SWIFT не принимает модель publishOrSubscribe. 
        /// Обработка возвращаемого сообщения СПП.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="reliable"></param>
        /// <returns></returns>
        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            // Only the incoming message's LINK is used; SendMessageToSmevAgent reloads the message
            // from the channel.
            return this.SendMessageToSmevAgent(msg.LINK, reliable);
        }

        public Message SendMessageToSmevAgent(int msgLink, ReliableToken reliable)
        {
            string requestId = null;
            string content;
            string responseStatus;
            HttpResponseHeaders responseHeaders;
            string responseMessageContent = null;

            string baseUrl = _channelInfo.RealAddress;
            var port = (new Uri(baseUrl).Port).ToString();
            var messageAdapterRouter = new MessageAdapterRouter();

            var adapter = messageAdapterRouter.Resolve(port);

            var message = Channel.GetMessage(msgLink);
            var msgProperties = message.Properties;

            try
            {
                _logger.LogTrace(string.Format("Прием сообщения #{0} в обработку.", message.LINK));

                // A message with no content fails here, and the catch below saves it as ERROR
                // before rethrowing.
                if (!message.Contents.Any())
                    throw new MessageException($"Отсутствует контент сообщения {message}");

                var messageIdProperty = message.FindProperty("MessageId");
                if (messageIdProperty != null)
                    requestId = messageIdProperty.Value;

                var contentInfo = message.GetContent("{MESSAGE_PRIMARY_CONTENT}");
                using (var mesCont = Channel.GetMessageContent(contentInfo.LINK, reliable))
                {
                    content = mesCont.Value.ReadToEnd();

                    // Blank or whitespace-only primary content is rejected just like missing
                    // content.
                    if (string.IsNullOrWhiteSpace(content))
                        throw new MessageException($"Пустой контент '{mesCont}' сообщения '{message}'.");
                }

                contentInfo = message.FindContent("{PERSONAL_SIGNATURE}");
                string signatureContent = null;

                if (contentInfo != null)
                {
                    using (var mesCont = Channel.GetMessageContent(contentInfo.LINK, reliable))
                    {
                        signatureContent = mesCont.Value.ReadToEnd();
                    }
                }

                bool omitRoot = false;
                var omitRootProperty = message.FindProperty("SMEV4.OmitRoot");
                if (omitRootProperty != null && !string.IsNullOrWhiteSpace(omitRootProperty.Value))
                {
                    // TryParse leaves omitRoot false when it fails, so a value such as "yes" is
                    // logged and the root is kept. Only "true" or "false", in any letter case, are
                    // accepted.
                    if (!bool.TryParse(omitRootProperty.Value, out omitRoot))
                        _logger.LogInfo("SMEV4.OmitRoot содержит невалидное значение: " + omitRootProperty.Value);
                }

                var adaptedContent = adapter.AdaptContent (content, omitRoot);

                // The adapted body is stored on the same message as request.json before it is
                // sent, so the stored request matches what goes over the wire.
                using (var outBody = new MessageContent(message.LINK))
                {
                    outBody.Name = "request.json";
                    outBody.Type = "text/json";
                    outBody.Length = adaptedContent.Length;
                    outBody.Comment = "Отправляемое сообщение";
                    outBody.Value = new StringReader(adaptedContent);
                    Channel.SaveMessageContent(outBody, reliable);
                }

                Channel.RereadMessage(message, reliable);

                message.Name = adapter.SetQueryName();
          
                message.SetStatus("RECEIVING");
                Channel.SaveMessage(message, reliable);

                // The first property named SMEV4.Paths, in any letter case, supplies the selector;
                // without one the adapter gets null.
                var headerAndSelector = message.Properties.FirstOrDefault(p => p.Name.Equals("SMEV4.Paths", StringComparison.OrdinalIgnoreCase));

                var selector = headerAndSelector?.Value;
                var inHeaders = new NameValueCollection();
                foreach (MessageProperty property in message.Properties)
                {
                    // A property such as HttpHeader.Accept-Version becomes the request header
                    // Accept-Version. NameValueCollection keys ignore case, so a later property
                    // with the same header name replaces the earlier value.
                    if (property.Name.StartsWith("HttpHeader.", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = property.Name.Substring("HttpHeader.".Length);
                        inHeaders[name] = property.Value;
                    }
                }

                var replaceUrl = adapter.ReplaceAdress(baseUrl, selector);
                Channel.SaveMessage(message, reliable);
                _logger.LogTrace(string.Format("[Send, Link {0}] Отправляемые заголовки: {1}", message.LINK, inHeaders));
                _logger.LogTrace(string.Format("[Send,Link {0}] Путь запроса: {1}", msgLink, replaceUrl));

                var smevHttpClient = new SmevHttpClient();
                // A new adapter and client are created for each message, and the field keeps only
                // the latest one.
                _httpAdapter = new ChannelHttpAdapter(_channelInfo, smevHttpClient);
                var response = _httpAdapter.SendMessageToSmev(adaptedContent, inHeaders, replaceUrl);
                // The numeric status code, e.g. "404", is kept for the Status property of the
                // response message.
                responseStatus = ((int)response.StatusCode).ToString();

                // The body is buffered in full, and StreamReader decodes it as UTF-8 unless a
                // byte-order mark says otherwise.
                var stream = new MemoryStream(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                using (StreamReader reader = new StreamReader(stream))
                {
                    content = reader.ReadToEnd();
                }
                // The adapter derives the query id from the reply body and the message GUID. The
                // id becomes the Subject of this message and of its correlated message.
                string idMessage = adapter.GettingQueryId(content, message.GUID);
                message.Subject = idMessage;
                Channel.SaveMessage(message, reliable);

                // CorrLINK is optional, and a correlated message that cannot be found is skipped
                // rather than treated as an error.
                if (message.CorrLINK != null)
                {
                    var correlationMessage = Channel.GetMessage(message.CorrLINK.Value, reliable);
                    if (correlationMessage != null)
                    {
                        correlationMessage.Subject = idMessage;
                        Channel.SaveMessage(correlationMessage, reliable);
                    }
                }

                responseHeaders = response.Headers;
                _logger.LogTrace($"[Send, Link, {msgLink}] Отправляемые заголовки: {Environment.NewLine} {ToString(inHeaders)}");
                _logger.LogTrace($"[Send,Link,{message.LINK}] Полученные заголовки:{Environment.NewLine}{ToString(responseHeaders)}");
                _logger.LogTrace($"[Send,Link,{message.LINK}] Полученный ответ на запрос:{Environment.NewLine}{content}");
                
                // The original primary content and signature are removed after sending. A failure
                // here is logged and does not fail the message, so it still completes.
                contentInfo = message.FindContent("{MESSAGE_PRIMARY_CONTENT}");
                if (contentInfo != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(contentInfo.LINK, reliable);
                        Channel.RereadMessage(message, reliable);
                    }
                    catch(Exception ex)
                    {
                        _logger.LogTrace(ex.ToString());
                    }
                }

                contentInfo = message.FindContent("{PERSONAL_SIGNATURE}");
                if (contentInfo != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(contentInfo.LINK, reliable);
                        Channel.RereadMessage(message, reliable);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(new ExceptionWrapper(ex));
                    }
                }

                // A non-success status does not fail the message: it still completes, and the body
                // is kept in responseMessageContent for the response.
                if (!response.IsSuccessStatusCode)
                {
                    responseMessageContent = content;
                }

                _logger.LogTrace($"Начало установки статуса. Время [{DateTime.Now}], msgId: [{message.GUID}]");
                message.SetStatus("COMPLETED");
                _logger.LogTrace($"КОнец установки статуса [{DateTime.Now}], msgId: [{message.GUID}]");
            }
            catch (Exception ex)
            {
                // The status info holds the full exception text. The message is saved here and
                // again in finally, then the exception propagates, so no response message is
                // built.
                message.SetStatus("ERROR", ex.ToString());
                Channel.SaveMessage(message, reliable);
                throw;
            }
            finally
            {
                Channel.SaveMessage(message, reliable);
            }

            // Because the catch above rethrows, responseHeaders and responseStatus are always
            // assigned by the time execution reaches this point.
            Message responseMessage = new Message ();
            try
            {
                 PrepareResponseMessage(responseMessage, reliable);

                responseMessage.Subject = message.Subject;
                responseMessage.To = message.From;
                responseMessage.Name = adapter.SetResponseName();

                Channel.SaveMessage(responseMessage, reliable);

                // Only response.Headers are copied; content headers such as Content-Type are on
                // response.Content.Headers and are not included. Each header keeps only its first
                // value, so two Set-Cookie values yield only the first.
                foreach (var responseHeader in responseHeaders)
                {
                    var value = responseHeaders.GetValues(responseHeader.Key).FirstOrDefault();

                    var property = new MessageProperty(responseMessage.LINK)
                    {
                        Name = "HttpHeader." + responseHeader.Key,
                        Value = value
                    };
                    responseMessage.AddNewProperty(property);
                }

                var statusProperty = new MessageProperty(responseMessage.LINK)
                {
                    Name = "Status",
                    Value = responseStatus
                };
                responseMessage.AddNewProperty(statusProperty);

                Channel.SaveMessage(responseMessage, reliable);


                try
                {
                    // A validation failure marks the response as ERROR, but the response is still
                    // correlated, saved and returned.
                    MessageValidator.CheckResponseMessage(Channel.GetInfo(), responseMessage);
                }
                catch (Exception ex)
                {
                    responseMessage.SetStatus("ERROR", ex.ToString());
                }

                CorrelateMessages(message, responseMessage);
                // Both messages are saved after CorrelateMessages, so whatever it changes on
                // either one is persisted.
                Channel.SaveMessage(message, reliable);
                Channel.SaveMessage(responseMessage, reliable);

                using (var outBody = new MessageContent(responseMessage.LINK))
                {
                    string messageContent;
                    string messageName;
                    string messageType;

                    // responseMessageContent is set only for a non-success status, and then it
                    // holds the same text as content, so the branches differ only in name and
                    // type. ConvertContentEnabled chooses result.xml and text/xml over result.json
                    // and text/json.
                    if (responseMessageContent != null && _channelSettings.ConvertContentEnabled)
                    {
                        messageContent = JsonToXml(responseMessageContent);
                        messageName = "result.xml";
                        messageType = "text/xml";
                    }
                    else if (responseMessageContent != null)
                    {
                        messageContent = responseMessageContent;
                        messageName = "result.json";
                        messageType = "text/json";
                    }
                    else if (_channelSettings.ConvertContentEnabled)
                    {
                        messageContent = JsonToXml(content);
                        messageName = "result.xml";
                        messageType = "text/xml";
                    }
                    else
                    {
                        messageContent = content;
                        messageName = "result.json";
                        messageType = "text/json";
                    }

                    outBody.Name = messageName;
                    outBody.Type = messageType;
                    outBody.Length = messageContent.Length;
                    outBody.Comment = "Полученное сообщение.";
                    outBody.Value = new StringReader(messageContent);
                    Channel.SaveMessageContent(outBody, reliable);
                }

                return responseMessage;
            }
            catch (Exception ex)
            {
                this._logger.LogError(new ExceptionWrapper(ex));
                return null; //- ответа не будет, то есть пусть идет как есть это ЕСТЬ асинхронный режим
            }
            finally
            {
            }
        }

        /// <summary>
        /// Запуск запросов в ИР, после обработки его внутри Гонца.
        /// </summary>
        /// <param name="scanInterval"></param>
        /// <param name="token"></param>
        public void StartRequestSmevMessages(TimeSpan scanInterval, ReliableToken token)
        {
            // started is checked outside the lock and again inside it, so concurrent callers start
            // the timers only once.
            if (started)
                return;
            lock (this)
            {
                if (started)
                    return;
                started = true;
                cancelToken = token;
                // Cancelling the token stops the timers through OnCancel, and a handler is added
                // on each successful start.
                cancelToken.Cancelled += (s, e) => OnCancel();
                
                foreach (var timer in requestTimers)
                {
                    // Every timer gets the same interval, which is also stored in
                    // requestTimerInterval; a scan interval of 00:01:00 becomes 60000 ms.
                    timer.Interval = requestTimerInterval = scanInterval.TotalMilliseconds;
                    timer.Start();
                }
            }
        }

        private void OnCancel()
        {
            // started is cleared only after every timer has stopped, so a concurrent Start call
            // still sees it set and returns.
            foreach (var timer in requestTimers)
            {
                timer.Stop();
            }
            started = false;
        }

        private string JsonToXml (string str)
        {
            // Wrapping the JSON in "root" lets JSON with several top-level properties become valid
            // XML. If the wrapped root has exactly one child, the JSON is converted again without
            // the wrapper: {"a":{"b":1}} gives <a><b>1</b></a>, while {"a":1,"b":2} gives
            // <root><a>1</a><b>2</b></root>.
            var deserialized = JsonConvert.DeserializeXNode(str, "root");
            if (deserialized?.Root != null && deserialized.Root.Elements().Count() == 1)
                return JsonConvert.DeserializeXNode(str).ToString();
            return deserialized.ToString();
        }

        /// <summary>
        /// Серилизация NameValueCollection в строку.
        /// </summary>
        /// <param name="nv"></param>
        /// <returns></returns>
        private static string ToString(NameValueCollection nv)
        {
            var sb = new StringBuilder();
            // Each header becomes "Name: value" on its own line, and Get joins multiple values
            // with commas.
            foreach (string header in nv)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(header).Append(": ").Append(nv.Get(header));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Серилизация токенов ответа в строку.
        /// </summary>
        /// <param name="headers"></param>
        /// <returns></returns>
        private static string ToString(HttpResponseHeaders headers)
        {
            var sb = new StringBuilder();
            foreach (var header in headers)
            {
                if (sb.Length > 0) sb.AppendLine();
                // Multi-valued headers are joined with ", ", as in "Cache-Control: no-cache,
                // no-store".
                sb.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value));
            }
            return sb.ToString();
        }
    }
}
