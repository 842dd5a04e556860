/*
 * Bridges a local message channel and the SMEV 3 web service, acting as a producer. Outgoing
 * channel messages enter through ReceiveMessage and SendMessageToSmev. There the attachments are
 * gathered, optionally zipped and signed, and then either placed in MTOM parts or uploaded to FTP
 * or HTTP S3 file storage. A signed SendResponseRequest envelope is then posted, and the reply is
 * stored as a correlated SendResponseResponse. Polling runs on per-selector timers started by
 * StartRequestSmevMessages: each tick sends a signed GetRequestRequest, stores any returned
 * request as a GetRequestResponse message with its MTOM and file-storage attachments, acknowledges
 * it to SMEV, and pushes the resulting queued message back through SendMessageToSmev. Signing and
 * hashing go either through a WCF crypto service or through local WinCrypto signer objects, and
 * the threads that used local signers are recorded so the finalizer can release them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Lib;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Producer.Addin.Adapters;
using Allabex.Core.Smev;
using Allabex.Core.Smev.Utils;
using MimeKit;
using System.Xml;
using System.Collections.Specialized;
using Allabex.WinCrypto;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Services3;
using System.Security.Cryptography;
using System.Threading;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Allabex.RemoteMessaging.Lib.Mime;
using Data = Allabex.RemoteMessaging.Data;
using DAO = Allabex.RemoteMessaging.DAO;

namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// Класс отвечающий за процесс обработки сообщений СМЭВ.
    /// </summary>
    public sealed class MessageProcessor : MessageReceiverBase<ServiceChannel>, IDisposable
    {
        /// <summary>
        /// Таймеры, работающие в отдельных потоках.
        /// </summary>
        class ValueTimer : System.Timers.Timer
        {
            /// <summary>
            /// Split parts of one entry of the ScanThreadsSelector setting, passed unchanged to
            /// templates.GetRequestRequest on every tick of this timer; InitTimers only lets
            /// through entries that are exactly ["ALL"], that have two non-empty parts, or that
            /// have three or more parts.
            /// </summary>
            public string[] Selector;
        }

        /// <summary>
        /// Служба обмена сообщениями.
        /// </summary>
        IMessageService service;

        /// <summary>
        /// Таймер, отвечающий за цикл запросов сообщений.
        /// </summary>
        private List<ValueTimer> requestTimers;
        /// <summary>
        /// Интервал срабатывания таймера.
        /// </summary>
        private double requestTimerInterval;

        /// <summary>
        /// Токен сброса.
        /// </summary>
        ReliableToken cancelToken;

        /// <summary>
        /// True если служба запущена.
        /// </summary>
        bool started;

        /// <summary>
        /// Адаптер Ftp сервера отвечающий за отправку файлов.
        /// </summary>
        FtpAdapter uploadFtpAdapter;

        /// <summary>
        /// Адаптер Ftp сервера отвечающий за получение файлов.
        /// </summary>
        FtpAdapter downloadFtpAdapter;

        /// <summary>
        /// Адаптер Web-сервиса.
        /// </summary>
        public WebAdapter webAdapter;

        /// <summary>
        /// Дополнительные заголовки запроса.
        /// </summary>
        NameValueCollection addHeaders;

        /// <summary>
        /// Ссылка на шаблоны.
        /// </summary>
        Templates templates;

        /// <summary>
        /// Адаптер SMEV.
        /// </summary>
        Smev3Adapter smev3Adapter;

        /// <summary>
        /// Used for uploads in SendMessageToSmev whenever the HttpS3Url setting is non-blank and
        /// the message is not MTOM; FTP is used otherwise.
        /// </summary>
        Adapters.HttpS3.HttpS3Adapter uploadHttpS3Adapter;
        /// <summary>
        /// Used in SendMessageToChannel to fetch file-storage attachments when HttpS3Url is set;
        /// the FTP download adapter is used otherwise.
        /// </summary>
        Adapters.HttpS3.HttpS3Adapter downloadHttpS3Adapter;
        /// <summary>
        /// Kept next to the base class Channel so the constructor and helpers can read
        /// channel.Settings directly; both refer to the channel passed to the constructor.
        /// </summary>
        ServiceChannel channel;

        /// <summary>
        /// Certificate cache filled by GetCertificate. A lookup by an explicit serial overwrites
        /// it, so later calls without a serial reuse whichever certificate was found last.
        /// </summary>
        private X509Certificate2 _certificate;

        /// <summary>
        /// Guards only the lookup-or-create of the shared data signer in SignData, so two threads
        /// do not both build a WinCryptoSignerData for the same key at once.
        /// </summary>
        object _signDataLock = new object();
        /// <summary>
        /// Static, so time-based GUID generation is serialized across every MessageProcessor
        /// instance in the process, not only across the timer threads of one instance.
        /// </summary>
        private static readonly object SemaphorGenUuid = new object();
        /// <summary>
        /// Sets of managed thread ids, keyed by signer index: AddSigner(0) is called by
        /// SignSoapMessage and AddSigner(1) by SignData and GetHash. The bool values carry no
        /// meaning, because AddOrUpdate keeps the existing value. The finalizer walks these sets to
        /// release per-thread signer objects.
        /// </summary>
        private volatile ConcurrentDictionary<int, bool> _threadSigners0 = new ConcurrentDictionary<int, bool>();
        private volatile ConcurrentDictionary<int, bool> _threadSigners1 = new ConcurrentDictionary<int, bool>();
        private volatile ConcurrentDictionary<int, bool> _threadSigners2 = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// Инициализация процессора сообщений.
        /// </summary>
        public MessageProcessor(IMessageService service, ServiceChannel channel, Smev3Adapter smev3Adapter, Templates templates)
            : base(channel)
        {
            // Only this argument is checked, because every SOAP action name and every send in this
            // class goes through the SMEV adapter.
            if (smev3Adapter == null) throw new ArgumentNullException("smev3Adapter");

            this.service = service;
            this.smev3Adapter = smev3Adapter;
            this.templates = templates;
            this.channel = channel;

            // Upload and download use separate FTP adapters so each can carry its own progress
            // handler; the handlers log only in trace mode, and only when the reported file size
            // is positive.
            uploadFtpAdapter = new FtpAdapter(service, channel);
            uploadFtpAdapter.UploadProgress += (s, e) =>
            {
                if (Channel.IsTrace && e.FileSize > 0) LogTrace($"Загрузка на Ftp файла \"{e.FileName}\": {e.Percent}%");
            };
            downloadFtpAdapter = new FtpAdapter(service, channel);
            downloadFtpAdapter.DownloadProgress += (s, e) =>
            {
                if (Channel.IsTrace && e.FileSize > 0) LogTrace($"Загрузка с Ftp файла \"{e.FileName}\": {e.Percent}%");
            };

            uploadHttpS3Adapter = new Adapters.HttpS3.HttpS3Adapter(service, channel);
            downloadHttpS3Adapter = new Adapters.HttpS3.HttpS3Adapter(service, channel);

            webAdapter = new WebAdapter(channel);
            // The proxy comes from the hosting service's settings and is applied only when the
            // channel asks for it; otherwise the web adapter keeps its default.
            if (channel.Settings.UseWebProxy)
            {
                var serviceInfo = service.GetInfo();
                var webProxySettings = serviceInfo.WebProxySettings;
                webAdapter.WebProxy = webProxySettings.CreateWebProxy();
            }
            // The timeout is stored in whole seconds, and the cast truncates: a setting of 90.7
            // seconds becomes 90.
            webAdapter.Timeout = (int)channel.Settings.HttpTimeout.TotalSeconds;
            webAdapter.Expect100Continue = channel.Settings.Expect100Continue;

            // The extra headers are parsed once and then copied for every request. InitTimers runs
            // last and can throw SettingsException, which aborts construction after the adapters
            // already exist.
            addHeaders = ParseHeaders();
            // This sets a static flag on SoapHeaderUtils, so it affects every user of that class
            // in the process, not only this instance.
            EnableStaticSigner();
            InitTimers(channel.Settings.ScanThreads, channel.Settings.ScanThreadsSelector);
        }

        /// <summary>
        /// The Headers setting is a backslash-separated list of alternating names and values. For
        /// example "X-A\1\X-B\2" gives X-A=1 and X-B=2. A setting without any backslash yields an
        /// empty collection. A trailing name without a value is ignored, an empty name skips its
        /// value, and a repeated name keeps the last value because the indexer overwrites.
        /// </summary>
        private NameValueCollection ParseHeaders()
        {
            var result = new NameValueCollection();
            var split = Channel.Settings.Headers.Split('\\');
            if (split.Length > 1)
            {
                string key = "";
                for (int i = 0; i < split.Length; i++)
                {
                    // Even positions hold names and odd positions hold values; key keeps the last
                    // name seen, so it pairs with the next odd element.
                    if (i % 2 == 0) key = split[i];
                    else if (!string.IsNullOrEmpty(key))
                        result[key] = split[i] ?? "";
                }
            }
            // The returned collection is never sent directly: each request copies it into a new
            // NameValueCollection before adding SOAPAction and other headers.
            return result;
        }
        /// <summary>
        /// True если служба запущена.
        /// </summary>
        public bool IsStarted
        {
            get { return started; }
        }
        /// <summary>
        /// Инициализируем таймеры
        /// </summary>
        private void InitTimers(int threadCount, string scanThreadsSelector)
        {
            // Rebuilt from scratch, so a second call would drop references to the earlier timers
            // without stopping them.
            requestTimers = new List<ValueTimer>();

            // ';' separates selector entries and '|' separates parts within an entry. For example
            // "ALL;A|B" becomes [["ALL"], ["A","B"]].
            var timerArray = new List<string[]>(scanThreadsSelector.Split(';').Select(v => v.Split('|')));
            // A one-part entry must be exactly "ALL" (case-sensitive), and a two-part entry needs
            // both parts non-empty. An empty setting splits into one empty part, so it is rejected
            // here.
            if (timerArray.Any(s => s.Length == 0 || (s.Length == 1 && !s[0].Equals("ALL")) || (s.Length == 2 && (string.IsNullOrEmpty(s[0]) || string.IsNullOrEmpty(s[1])))))
                throw new SettingsException("Неправильно указана настройка", "SMEV3PROD.SCAN.THREADS.SELECTOR");
            if (timerArray.Count == 0)
                timerArray.Add(new[] { "ALL" });

            // threadCount timers are created for each selector, so 2 selectors and 3 threads give
            // 6 timers; a threadCount of zero or less creates none. AutoReset is false, so each
            // timer fires once per Start, and requestTimer_Elapsed restarts it in its finally
            // block; ticks of one timer therefore never overlap.
            foreach (var selector in timerArray)
            {
                for (int i = 0; i < threadCount; i++)
                {
                    var t = new ValueTimer() { AutoReset = false, Selector = selector };
                    t.Elapsed += new System.Timers.ElapsedEventHandler(this.requestTimer_Elapsed);
                    requestTimers.Add(t);
                }
            }
        }

        /// <summary>
        /// Обработка пришедшего сообщения.
        /// </summary>
        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            // Channel deliveries go straight into the SMEV send pipeline, and its result, which
            // can be null, is returned as the reply message.
            return SendMessageToSmev(msg, reliable);
        }
        /// <summary>
        /// Отправка сообщения в СМЭВ.
        /// </summary>
        /// <param name="msg">Cообщение для отправки.</param>
        /// <param name="reliable">Токен сброса операции.</param>
        /// <returns>Сообщение-ответ на запрос.</returns>
        /// <exception cref="System.Exception">При ошибках обработки сообщения.</exception>
        public Message SendMessageToSmev(Message msg, ReliableToken reliable)
        {
            // The request phase below runs inside try/catch/finally, which marks the message as
            // ERROR on failure, removes temp files, and always saves the message. The response
            // phase after it swallows its own errors and returns null.
            if (msg == null) throw new ArgumentNullException("msg");
            if (reliable == null) throw new ArgumentNullException("reliable");

            string messageId;
            string soap;
            NameValueCollection responseHeaders;
            string mtomBoundary = null;
            // True when HttpS3Url is configured. Even then, MTOM takes precedence, because the
            // transport choice below tests isMtom first.
            bool useS3 = false;
            // Temp files of the attachments, deleted once the request is sent or has failed.
            var tempFiles = new List<string>();

            try
            {
                // Validation runs before any attachment work, so an invalid message never uploads
                // anything or creates temp files.
                MessageValidator.CheckReceiveMessage(Channel.GetInfo(), msg);
                if (!msg.Contents.Any())
                    throw new MessageException($"Отсутствует контент сообщения {msg}.");

                // Any non-whitespace URL enables S3; the same setting also decides the download
                // side in SendMessageToChannel.
                if (!string.IsNullOrWhiteSpace(channel.Settings.HttpS3Url))
                    useS3 = true;

                // Only the presence of the {IS_MTOM} property matters; its value is not read.
                var isMtom = msg.Properties.Any(p => p.Name.Equals("{IS_MTOM}"));
                var attachmentHeaders = new List<AttachmentHeader>();

                var refAttachmentHeaders = new List<RefAttachmentHeader>();
                // Only the first property whose name starts with {CONTENT_ID} is used. Its
                // '|'-separated values are consumed in order, one per sent attachment or pack,
                // through contentIdCounter. When they run out, MTOM falls back to the file name,
                // and FTP or S3 uploads receive null.
                var contentIds = msg.Properties
                    .FirstOrDefault(p => p.Name.StartsWith("{CONTENT_ID}"))
                    ?.Value
                    ?.Split('|');
                int contentIdCounter = 0;
                // Attachments are processed in a fixed order: every {REF_ATTACHMENT} property,
                // then every {REF_ATTACHMENT_TEXT}, then every {REF_ATTACHMENT_BASE64}. Signatures
                // are appended to this same list during the loop. The prefixes do not overlap,
                // because the plain tag has '}' where the others have '_'.
                var props = msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT}")).ToList();
                props.AddRange(msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT_TEXT}")).ToList());
                props.AddRange(msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT_BASE64}")).ToList());

                if (props.Count > 0)
                {
                    // Параметры для формирования пакетов
                    var packName = "";
                    // The pack name is trimmed and gets ".zip" unless its extension already is zip
                    // in any case: "docs" becomes "docs.zip", while "docs.ZIP" stays as it is. A
                    // blank value leaves packing off.
                    var optionProperty = msg.FindProperty("{PACK_NAME}");
                    if (optionProperty != null)
                    {
                        packName = optionProperty.Value.Trim();
                        if (Path.GetExtension(packName).ToLower() != ".zip")
                            packName += ".zip";
                    }
                    // SIGN_NAME lists, '|'-separated, the attachment names that receive a detached
                    // signature file; names are compared exactly, after the name fallback below.
                    string[] signNames = null;
                    optionProperty = msg.FindProperty("{SIGN_NAME}");
                    if (optionProperty != null)
                        signNames = optionProperty.Value.Split('|');
                    var placeAttachs = new List<PlaceAttachType>();
                    // Each '|'-separated entry is split on backslashes into up to eight fields for
                    // PlaceAttachType. Entries with fewer than three fields are silently skipped,
                    // and missing optional fields are passed as null.
                    optionProperty = msg.FindProperty("{PLACE_ATTACH_ATT_TO_XML}");
                    if (optionProperty != null)
                    {
                        foreach (var place in optionProperty.Value.Split('|'))
                        {
                            var tag = place.Split('\\');
                            if (tag.Length > 2)
                            {
                                placeAttachs.Add(new PlaceAttachType(tag[0], tag[1], tag[2]
                                    , tag.Length > 3 ? tag[3] : null
                                    , tag.Length > 4 ? tag[4] : null
                                    , tag.Length > 5 ? tag[5] : null
                                    , tag.Length > 6 ? tag[6] : null
                                    , tag.Length > 7 ? tag[7] : null
                                    ));
                            }
                        }
                    }
                    ZipFile zipFile = null;
                    // Создание объекта ZIP файла, если нужно создать пакет
                    if (!String.IsNullOrEmpty(packName))
                    {
                        // The zip stores entry names in UTF-8 when they need it and in code page
                        // 866 otherwise. It uses the fastest compression, since the pack is built
                        // in memory and then uploaded or embedded once.
                        zipFile = new Ionic.Zip.ZipFile
                        {
                            AlternateEncoding = Encoding.UTF8,
                            ProvisionalAlternateEncoding = Encoding.GetEncoding(866),
                            AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary,
                            CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed,
                        };
                    }
                    // Формирование вложений
                    for (int i = 0; i < props.Count; i++)
                    {
                        // props can grow during this loop, because signatures are appended as new
                        // properties. The condition is re-read on every pass, so appended
                        // signatures are processed as ordinary attachments, and "last index"
                        // refers to the final count.
                        var attachmentProperty = props[i];
                        NetworkCredential shareCredential = null;
                        var source = attachmentProperty.Value;
                        var url = source;
                        string attachmentName = null;
                        byte[] data = null;
                        // UNC paths: share credentials come from the Share.Login and
                        // Share.Password properties, and a connection is opened only when the
                        // login is non-blank. The credential is also passed to the FTP upload. The
                        // file is read into memory only when packing; otherwise the uploader reads
                        // from the path.
                        if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT}") && source.StartsWith(@"\\"))
                        {
                            var loginProperty = msg.FindProperty("Share.Login");
                            var login = loginProperty == null ? "" : loginProperty.Value;
                            var passwordProperty = msg.FindProperty("Share.Password");
                            var pass = passwordProperty == null ? "" : passwordProperty.Value;
                            if (!string.IsNullOrWhiteSpace(login))
                            {
                                shareCredential = new NetworkCredential(login, pass);
                                FileAdapter.OpenShareConnection(Path.GetDirectoryName(source), shareCredential);
                            }
                            if (zipFile != null) data = File.ReadAllBytes(source);
                            // "{REF_ATTACHMENT}" is 16 characters, so Substring(17) also skips the
                            // separator after the tag: "{REF_ATTACHMENT}_report.pdf" gives
                            // "report.pdf".
                            if (attachmentProperty.Name.Length > 16)
                                attachmentName = attachmentProperty.Name.Substring(17);
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT}") && source.StartsWith("http"))
                        {
                            // The value format is "url|user|password|Basic". With a fourth part
                            // equal to "Basic", an Authorization header is built from base64 of
                            // "user:password". With only user and password, a NetworkCredential is
                            // used instead. A missing password becomes an empty string.
                            var urlParts = source.Split('|');
                            url = urlParts[0];
                            if (attachmentProperty.Name.Length > 16)
                                attachmentName = attachmentProperty.Name.Substring(17);
                            NetworkCredential authorization = null;
                            NameValueCollection headers = null;
                            if (urlParts.Length > 1)
                            {
                                if (urlParts.Length > 3 && urlParts[3] == "Basic")
                                {
                                    headers = new NameValueCollection
                                    {
                                        {
                                            "Authorization",
                                            $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{urlParts[1]}:{(urlParts.Length > 2 ? urlParts[2] : "")}"))}"
                                        }
                                    };
                                }
                                else
                                    authorization = new NetworkCredential(urlParts[1], urlParts.Length > 2 ? urlParts[2] : "");
                            }
                            NameValueCollection downloadHeaders;
                            // The download always lands in memory. The response headers are
                            // received but not used.
                            data = Channel.GetWebAdapter().DownloadBin(url, null, headers, out downloadHeaders, authorization);
                            // When not packing, the download is written to a random temp file so
                            // the upload paths below have a file path in source.
                            if (zipFile == null)
                            {
                                // If the property name carries no suffix, the attachment name
                                // later falls back to this random temp file name. When packing, it
                                // falls back to the last segment of the URL instead.
                                File.WriteAllBytes(source = Path.Combine(service.Config.TempDir, Path.GetRandomFileName()), data);
                                tempFiles.Add(source);
                            }
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT_TEXT}"))
                        {
                            // "{REF_ATTACHMENT_TEXT}" is 21 characters, so the name starts at
                            // index 22. The property value itself is the content, UTF-8 encoded.
                            // The temp path is registered for deletion even when packing skips
                            // writing it.
                            if (attachmentProperty.Name.Length > 21)
                                attachmentName = attachmentProperty.Name.Substring(22);
                            var tempFile = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            tempFiles.Add(tempFile);
                            data = Encoding.UTF8.GetBytes(source);
                            if (zipFile == null) File.WriteAllBytes(tempFile, data);
                            source = tempFile;
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT_BASE64}"))
                        {
                            // "{REF_ATTACHMENT_BASE64}" is 23 characters, so the name starts at
                            // index 24.
                            if (attachmentProperty.Name.Length > 23)
                                attachmentName = attachmentProperty.Name.Substring(24);
                            var tempFile = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            tempFiles.Add(tempFile);
                            // Malformed base64 throws FormatException here; the outer catch then
                            // records the message as ERROR.
                            data = Convert.FromBase64String(source);
                            if (zipFile == null)
                                File.WriteAllBytes(tempFile, data);
                            source = tempFile;
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT}") && attachmentProperty.Name.Length > 16)
                        {
                            // Any other {REF_ATTACHMENT} value is treated as a local file path and
                            // read later, either from disk or when hashing, signing or packing
                            // needs the bytes.
                            attachmentName = attachmentProperty.Name.Substring(17);
                        }

                        // Информация о вложении
                        attachmentName = attachmentName ?? Path.GetFileName(source);
                        // Замена хэш тегов
                        var placeAttach = PlaceAttachType.FirstByAttachmentName(placeAttachs, attachmentName);
                        if (placeAttach != null)
                        {
                            if (!string.IsNullOrEmpty(placeAttach.PlaceHashTag))
                                placeAttach.Hash = Encoding.UTF8.GetString(GetHash((data ?? (data = File.ReadAllBytes(source)))));
                            if (!String.IsNullOrEmpty(placeAttach.PlaceMimeTag))
                            {
                                placeAttach.Mime = Mime.Types.GetMimeType(attachmentName);
                            }
                        }
                        // Attachments named as XML targets are parsed with whitespace preserved
                        // and with no resolver, so external references are not fetched. The hash
                        // and MIME nodes are rewritten and saved back. When not packing, the
                        // rewritten bytes are also written over source, because the uploader reads
                        // from that path.
                        var placeXmlAttachs = PlaceAttachType.GetListByXmlName(placeAttachs, attachmentName);
                        if (placeXmlAttachs.Count > 0)
                        {
                            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                            data = data ?? File.ReadAllBytes(source);
                            using (var ms = new MemoryStream(data))
                            using (var output = new MemoryStream())
                            {
                                doc.Load(ms);
                                foreach (var placeXmlAttach in placeXmlAttachs)
                                {
                                    placeXmlAttach.ReplaceHashNode(doc);
                                    placeXmlAttach.ReplaceMimeNode(doc);
                                }
                                doc.Save(output);
                                data = output.ToArray();
                                if (zipFile == null)
                                    File.WriteAllBytes(source, data);
                            }
                        }

                        // Формирование ФЭП
                        if (signNames != null && signNames.Contains(attachmentName))
                        {
                            var signatureFile = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            tempFiles.Add(signatureFile);
                            File.WriteAllBytes(signatureFile, SignData(data ?? (data = File.ReadAllBytes(source)), false));
                            props.Add(new MessageProperty()
                            {
                                Name = $"{{REF_ATTACHMENT}}_{attachmentName + ".sig"}",
                                Value = signatureFile
                            });
                        }
                        // Every attachment reaches this point with its bytes loaded, so the empty
                        // check also covers path and URL sources. A zero-length file aborts the
                        // whole send.
                        if (data == null)
                            data = File.ReadAllBytes(source);
                        if (data == null || data.Length == 0)
                            throw new InvalidOperationException("Загружаемый файл " + attachmentName + " пустой или не найден.");

                        // Формирование пакета
                        if (zipFile != null)
                            zipFile.AddEntry(attachmentName, data ?? File.ReadAllBytes(source));

                        // Пример: если пакет, то делаем вложение из одного файла после формирования пакета
                        if (zipFile == null || i == props.Count - 1)
                        {
                            // When packing, only the final pass sends anything. The zip is saved
                            // to a temp file, data is cleared so uploaders read that file, and the
                            // attachment name becomes the pack name. All entries therefore travel
                            // as one attachment with one content id.
                            if (zipFile != null && i == props.Count - 1)
                            {
                                // Сохраняем ZIP временно, для загрузки на FTP или S3
                                data = null;
                                zipFile.Save(source = Path.Combine(service.Config.TempDir, Path.GetRandomFileName()));
                                tempFiles.Add(source);
                                attachmentName = packName;
                            }
                            // Transport choice, in order: MTOM embeds the bytes in the request
                            // body, otherwise S3 is used if configured, otherwise FTP. Only the
                            // MTOM and upload headers collected here reach the SOAP template.
                            if (isMtom)
                            {
                                // The content id is taken from the {CONTENT_ID} list while entries
                                // remain, otherwise the file name; for example, with a list "a|b"
                                // and three attachments, the third gets its file name.
                                var attachmentHeader = new AttachmentHeader { FileName = attachmentName ?? Path.GetFileName(source) };
                                attachmentHeader.ContentId = ((contentIds != null && contentIds.Length > contentIdCounter) ? contentIds[contentIdCounter++] : null) ?? attachmentHeader.FileName;
                                using (var stream = data == null ? FileAdapter.ReadFile(source) : new MemoryStream(data))
                                using (var ms = new MemoryStream())
                                {
                                    stream.CopyTo(ms);
                                    ms.Position = 0;
                                    attachmentHeader.ContentObject = ms.ToArray();

                                    // The bytes are signed with isAttachHash true, so the
                                    // signature embeds their digest; the base64 result is stored
                                    // as text.
                                    attachmentHeader.SignaturePkcs7 = Encoding.UTF8.GetString(SignData(attachmentHeader.ContentObject, true));
                                }

                                // The MIME type is derived from the file name extension only, not
                                // from the content.
                                attachmentHeader.MimeType = Mime.Types.GetMimeType(attachmentHeader.FileName);

                                lock (attachmentHeaders)
                                {
                                    attachmentHeaders.Add(attachmentHeader);
                                }
                            }
                            else if (useS3)
                            {
                                // The S3 upload returns the storage directory, hash and signature.
                                // The directory becomes FileUuid, and the hash and signature are
                                // decoded as UTF-8 text.
                                var fileInfo = uploadHttpS3Adapter.UploadFile(source, attachmentName, data, (contentIds != null && contentIds.Length > contentIdCounter) ? contentIds[contentIdCounter++] : null);
                                var refAttachmentHeader = new RefAttachmentHeader
                                {
                                    FileUuid = fileInfo.S3Dir,
                                    FileHash = Encoding.UTF8.GetString(fileInfo.FileHash),
                                    FileMime = Mime.Types.GetMimeType(fileInfo.S3FilePath),
                                    FileSign = Encoding.UTF8.GetString(fileInfo.FileSignature)
                                };
                                lock (refAttachmentHeaders)
                                {
                                    refAttachmentHeaders.Add(refAttachmentHeader);
                                }
                            }
                            else
                            {
                                // The FTP upload receives the share credential from the UNC branch
                                // (null for other sources) and the caller's token. The FTP
                                // directory becomes FileUuid.
                                var fileInfo = uploadFtpAdapter.UploadFile(source, shareCredential, reliable, attachmentName, data, (contentIds != null && contentIds.Length > contentIdCounter) ? contentIds[contentIdCounter++] : null);
                                var refAttachmentHeader = new RefAttachmentHeader
                                {
                                    FileUuid = fileInfo.FtpDir,
                                    FileHash = Encoding.UTF8.GetString(fileInfo.FileHash),
                                    FileMime = Mime.Types.GetMimeType(fileInfo.FtpFilePath),
                                    FileSign = Encoding.UTF8.GetString(fileInfo.FileSignature)
                                };
                                lock (refAttachmentHeaders)
                                {
                                    refAttachmentHeaders.Add(refAttachmentHeader);
                                }
                            }
                        }
                    }
                }

                // Генерация уникального идентификатора сообщения.
                while (true)
                {
                    // The loop repeats until an id with no earlier SendResponseRequest on this
                    // channel is found. Ids are generated under a static lock, and the
                    // one-millisecond pause inside the lock keeps consecutive time-based ids
                    // apart.
                    lock (SemaphorGenUuid)
                    {
                        messageId = GuidGenerator.GenerateTimeBasedGuid().ToString();
                        // задержка нужная т.к Guid генрируется с задержкой 1мс
                        System.Threading.Thread.Sleep(1);
                    }

                    // проверка на повтор uuid 
                    using (var dataQuery = Channel.MessageDataAdapter.OpenQuery(reliable))
                    {
                        // Matches the Subject written below, so an id already used by any earlier
                        // request on this channel forces a new one.
                        var query = DataQuery_SendResponseRequest_TakeLast1(dataQuery, messageId);
                        if (query.RowCount() == 0)
                        {
                            break;
                        }
                    }
                }
                // Информация о получателе.
                var personOrgName = "";
                // The recipient is optional and defaults to an empty string in the template.
                MessageProperty messageProperty = msg.FindProperty("{TO}");
                if (messageProperty != null)
                    personOrgName = messageProperty.Value;

                // Основное содержание сообщения.
                var personalContent = msg.GetContent("{MESSAGE_PRIMARY_CONTENT}");
                string namespaceInfo = null;
                string version = null;
                string personalContentValue;
                // {MESSAGE_PRIMARY_CONTENT} must exist, since GetContent is used rather than
                // FindContent. Its whole text is read, and blank content aborts the send.
                using (MessageContent content = Channel.GetMessageContent(personalContent.LINK, reliable))
                {
                    personalContentValue = content.Value.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(personalContentValue))
                        throw new MessageContentException(string.Format("Пустой контент {0} сообщения {1}.", content, msg));
                }

                // ФЭП.
                personalContent = msg.FindContent("{PERSONAL_SIGNATURE}");
                // The personal signature is optional; when absent, null is passed to the template.
                string personalSign = null;
                if (personalContent != null)
                {
                    using (MessageContent content = Channel.GetMessageContent(personalContent.LINK, reliable))
                    {
                        personalSign = content.Value.ReadToEnd();
                    }
                }

                // узнаем сертификат стенда
                string standCertNumber = null;
                // A stand certificate number from the message selects the signing certificate.
                // GetCertificate requires it to be one of the channel's configured serials and
                // throws otherwise.
                MessageProperty messageCertNumberProperty = msg.FindProperty("{SMEV3PROD.CERT_NUMBER}");
                if (messageCertNumberProperty != null)
                    standCertNumber = messageCertNumberProperty.Value;

                // Формирование SOAP сообщения для СМЭВ.
                soap = templates.SendResponseRequest(messageId, personOrgName, personalContentValue, personalSign, refAttachmentHeaders, attachmentHeaders);
                soap = SignSoapMessage(soap, standCertNumber);
                if (channel.Settings.SaveNamespace)
                {
                    var namespaceAndVersion = XmlNamespaceHelper.ExtractNamespaceAndVersion(soap, channel);
                    namespaceInfo = namespaceAndVersion.Namespaces;
                    version = namespaceAndVersion.Version;
                }

                // Сохранение контента с запросом в хранилище.
                personalContent = msg.FindContent("request.xml");
                // An earlier request.xml is deleted first, so a resend keeps a single copy of the
                // latest envelope.
                if (personalContent != null)
                    Channel.DeleteMessageContent(personalContent.LINK, reliable);
                // Length is the character count of the SOAP string, not its UTF-8 byte count.
                using (MessageContent content = new MessageContent(msg.LINK) { Name = "request.xml", Type = "text/xml", Length = soap.Length, Comment = "Отправляемое SOAP сообщение.", Value = new StringReader(soap) })
                {
                    Channel.SaveMessageContent(content, reliable);
                }
                // Перечитываем исходное сообщение и сохраняем пространство имен
                Channel.RereadMessage(msg, reliable);
                // The NAMESPACE property is added only after the reread, so it lands on the
                // refreshed message that is saved next.
                if (channel.Settings.SaveNamespace && !string.IsNullOrEmpty(namespaceInfo))
                {
                    msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = "NAMESPACE", Format = version, Value = namespaceInfo });
                }

                // Сохраняем запрос в БД.
                msg.Name = "SendResponseRequest";
                // Subject carries the generated id that the duplicate check matches. The status
                // RECEIVING is saved before sending, so an interrupted send leaves a visible
                // in-progress record.
                msg.Subject = messageId;
                msg.SetStatus(MessageStatus.RECEIVING.ToString());
                Channel.SaveMessage(msg, reliable);
                // The shared extra headers are copied so per-request additions such as SOAPAction
                // and the MTOM Content-Type do not accumulate in addHeaders.
                var requestHeaders = new NameValueCollection(addHeaders);
                requestHeaders.Add("SOAPAction", smev3Adapter.SendAction);
                byte[] requestData = null;
                // MTOM builds a multipart body and adds its Content-Type and MIME-Version headers;
                // otherwise the body is the UTF-8 encoded SOAP text.
                if (isMtom)
                    PrepareMtom(attachmentHeaders, soap, ref requestData, ref requestHeaders);
                else
                    requestData = Encoding.UTF8.GetBytes(soap);
                if (Channel.IsTrace)
                {
                    LogTrace($"[Send,Link,{msg.LINK}] Отправляемые заголовки (дополнительные):{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Send,Link,{msg.LINK}] Отправляемый запрос:{Environment.NewLine}{soap}");
                }

                // Отправляем SOAP сообщение.
                var responseData = smev3Adapter.SendBinMessage(requestData, Channel.Settings.Wsdl, ref requestHeaders, reliable, out responseHeaders);

                // Проверяем MTOM параметры.
                soap = CheckIfMtomResponse(responseData, responseHeaders["Content-Type"], msg);

                // These headers are logged after the send because the adapter may update
                // requestHeaders by reference.
                if (Channel.IsTrace)
                {
                    LogTrace($"[Send,Link,{msg.LINK}] Отправляемые заголовки:{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Send,Link,{msg.LINK}] Полученные заголовки:{Environment.NewLine}{ToString(responseHeaders)}");
                    LogTrace($"[Send,Link,{msg.LINK}] Полученный ответ на запрос:{Environment.NewLine}{soap}");
                }

                // Удаляем старый запрос из БД.
                personalContent = msg.FindContent("{MESSAGE_PRIMARY_CONTENT}");
                // After a successful send, the primary content and personal signature are deleted.
                // Failures are only logged, so cleanup problems never turn a delivered request
                // into an error.
                if (personalContent != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(personalContent.LINK, reliable);
                        Channel.RereadMessage(msg, reliable);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                personalContent = msg.FindContent("{PERSONAL_SIGNATURE}");
                if (personalContent != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(personalContent.LINK, reliable);
                        Channel.RereadMessage(msg, reliable);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }

                // Разбираем ответ.
                SoapEnvelope envelop;
                // Only a response that parses as a SOAP envelope and carries a Fault becomes an
                // error. Unparseable or non-SOAP text passes through and is stored as the
                // response.
                if (TryLoadSoapEnvelope(soap, out envelop))
                {
                    if (envelop.Fault != null)
                        throw new InvalidOperationException($"При чтении ответного сообщения получена ошибка Fault: {envelop.Fault.Message}");
                }

                // Asynchronous messages end as DELIVERED and synchronous ones as COMPLETED; either
                // status is saved in the finally block below.
                if (msg.Async) msg.SetStatus(MessageStatus.DELIVERED.ToString());
                else msg.SetStatus(MessageStatus.COMPLETED.ToString());
            }
            catch (Exception ex)
            {
                // The full exception text is stored with the ERROR status and the exception is
                // rethrown; the finally block then persists this status.
                msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                throw;
            }
            finally
            {
                // Temp file deletion errors are swallowed so they cannot mask the real outcome.
                // The message is saved on every path, success or failure.
                tempFiles.ForEach(f => { try { File.Delete(f); } catch { } });
                Channel.SaveMessage(msg, reliable);
            }

            // Формирование ответа на запрос.
            var response = new Message();
            // This phase runs only if the request phase did not throw. Errors here are reported to
            // the channel and logged, and the method returns null, because the request has already
            // reached SMEV.
            try
            {
                // Отсылаем подтверждение о получении запроса.
                PrepareResponseMessage(response, reliable);
                // The response is addressed back to the sender of the request and reuses the
                // request id as its Subject.
                response.To = msg.From;
                response.Name = "SendResponseResponse";
                response.Subject = messageId;
                // The response is saved once before adding properties so it has a LINK to attach
                // them to.
                Channel.SaveMessage(response, reliable);

                // Сохраняем последние заголовки.
                foreach (var key in responseHeaders.AllKeys)
                {
                    // Each HTTP response header is kept as a property named "HttpHeader." plus the
                    // header name.
                    var prop = new MessageProperty(response.LINK);
                    prop.Name = "HttpHeader." + key;
                    prop.Value = responseHeaders[key];
                    response.AddNewProperty(prop);
                }
                Channel.SaveMessage(response, reliable);

                // A validation failure marks only the response as ERROR; correlation and storage
                // still proceed.
                try { MessageValidator.CheckResponseMessage(Channel.GetInfo(), response); }
                catch (Exception ex) { response.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString()); }

                // Корреляция сообщений с запросом.
                CorrelateMessages(msg, response);

                // Сохраняем запрос и ответ в хранилище.
                Channel.SaveMessage(msg, reliable);
                // Both messages are saved after correlation so the link between them is persisted.
                Channel.SaveMessage(response, reliable);
                // The stored response.xml is the SOAP part, already extracted from any MTOM
                // multipart body.
                using (MessageContent content = new MessageContent(response.LINK) { Name = "response.xml", Type = "text/xml", Length = soap.Length, Comment = "Полученное SOAP сообщение.", Value = new StringReader(soap) })
                {
                    Channel.SaveMessageContent(content, reliable);
                }

                // Загружаем полное сообщение ответа.
                return Channel.GetMessage(response.LINK, reliable);
            }
            catch (Exception ex)
            {
                // Returning null here tells the caller no response is available, while the error
                // is still recorded on the channel.
                Channel.SetError(ex.Wrap());
                LogError(ex);
                return null;
            }
            finally
            {
                // Only the local working copy is disposed; the returned message is a fresh load by
                // LINK.
                response.Dispose();
            }
        }

        /// <summary>
        /// Uses the response Content-Type header to parse the body with MimeKit. For a multipart
        /// body, the first part is read as UTF-8 SOAP; for a single part, the raw body decoded as
        /// UTF-8 is returned. An empty multipart throws. Parse and read failures mark msg as ERROR
        /// and save it, using cancelToken, before rethrowing.
        /// </summary>
        private string CheckIfMtomResponse(byte[] responseData, string contentType, Message msg)
        {
            string soap;

            // The full text is decoded up front; it is both the non-multipart result and the
            // detail in the empty-multipart error.
            var responseText = Encoding.UTF8.GetString(responseData);
            MimeEntity part;
            using (var responseStream = new System.IO.MemoryStream(responseData))
            {
                try { part = MimeEntity.Load(MimeKit.ContentType.Parse(contentType), responseStream); }
                catch (Exception ex)
                {
                    msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw;
                }
            }

            if (part is Multipart && ((Multipart)part).Count == 0)
                throw new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseText);

            try
            {
                if (part is Multipart)
                {
                    // The first part is assumed to be the SOAP root; if it is not a MimePart, the
                    // cast fails and is handled by the catch below.
                    var soapPart = (MimePart)((Multipart)part)[0];

                    using (StreamReader reader = new StreamReader(soapPart.Content.Open(), Encoding.UTF8))
                    {
                        soap = reader.ReadToEnd();
                    }
                }
                else
                {
                    soap = responseText;
                }
            }
            catch (Exception ex)
            {
                msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                Channel.SaveMessage(msg, cancelToken);
                throw;
            }
            return soap;
        }
        /// <summary>
        /// Запускает цикл обработки сообщений СМЭВ.
        /// </summary>
        /// <param name="scanInterval">Интервал опроса очереди сообщений.</param>
        /// <param name="token">Токен сброса операции.</param>
        public void StartRequestSmevMessages(TimeSpan scanInterval, ReliableToken token)
        {
            // объект уже запущен.
            if (started) return;

            // A double check: the unlocked test skips the lock in the common case, and the locked
            // test stops two concurrent callers from both starting the timers.
            lock (this)
            {
                // объект уже запущен.
                if (started) return;

                started = true;
                // The token is kept for the whole polling session; every timer tick, ack and
                // channel write uses it, and cancelling it stops the timers through OnCancel.
                cancelToken = token;
                cancelToken.Cancelled += (s, e) => { OnCancel(); };

                // Запускаем цикл отправки.
                foreach (var rt in requestTimers)
                {
                    // All timers share one interval, and requestTimerInterval is stored so each
                    // tick can restart its timer with it.
                    rt.Interval = requestTimerInterval = scanInterval.TotalMilliseconds;
                    rt.Start();
                }
            }
        }
        /// <summary>
        /// Остановка опроса очереди.
        /// </summary>
        private void OnCancel()
        {
            // Stops every timer and clears started. A tick already running finishes, sees started
            // false in its finally block, and does not restart its timer.
            foreach (var rt in requestTimers)
            {
                rt.Stop();
            }
            started = false;
        }
        /// <summary>
        /// Цикл, отправляющий запросы на сервер СМЭВ.
        /// </summary>
        private void requestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Set once the reply carries a message id; the timer then restarts after 1 ms instead
            // of the scan interval to drain the queue. For example, with a 5000 ms interval, an
            // empty reply waits 5 s and a reply with a message polls again almost at once.
            bool returnMessage = false;
            string messageId = null;
            // Records that a positive ack was sent, so the catch block never follows it with a
            // negative ack for the same id.
            bool isSmevAcked = false;

            var timer = (ValueTimer)sender;
            try
            {
                var now = DateTime.Now;
                // The request carries the current local time in round-trip "o" format, this
                // timer's selector and the configured node id, and is signed before sending.
                var request = templates.GetRequestRequest(now.ToString("o"), timer.Selector, channel.Settings.NodeId);
                request = SignSoapMessage(request);

                var requestData = Encoding.UTF8.GetBytes(request);
                var requestHeaders = new NameValueCollection(addHeaders);
                requestHeaders.Add("SOAPAction", smev3Adapter.GetAction);
                if (Channel.IsTrace)
                {
                    LogTrace($"[Get,Stamp,{now.Ticks}] Отправляемые заголовки (дополнительные):{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Get,Stamp,{now.Ticks}] Отправляемый запрос:{Environment.NewLine}{request}");
                }
                NameValueCollection responseHeaders;
                var responseData = smev3Adapter.SendBinMessage(requestData, Channel.Settings.Wsdl, ref requestHeaders, cancelToken, out responseHeaders);
                var responseText = Encoding.UTF8.GetString(responseData);
                if (Channel.IsTrace)
                {
                    LogTrace($"[Get,Stamp,{now.Ticks}] Отправляемые заголовки:{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Get,Stamp,{now.Ticks}] Полученные заголовки:{Environment.NewLine}{ToString(responseHeaders)}");
                    LogTrace($"[Get,Stamp,{now.Ticks}] Полученный ответ на запрос:{Environment.NewLine}{responseText}");
                }

                if (string.IsNullOrWhiteSpace(responseText))
                    throw new InvalidOperationException("Полученный ответ на отправленный запрос пустой.");
                // A reply without a message id means nothing is waiting; the finally block then
                // schedules the next poll at the normal interval.
                messageId = Templates.FindMessageId(responseText);
                if (string.IsNullOrWhiteSpace(messageId))
                    return;

                returnMessage = true;

                Message msg;
                using (var dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken))
                {
                    try
                    {
                        // Finds the latest GetRequestResponse stored for this id to decide whether
                        // the request is new, failed earlier, or already handled.
                        var query = DataQuery_GetRequestResponse_TakeLast1(dataQuery, messageId);
                        msg = DomainObjectConverter.ToObj(query.SingleOrDefault());
                        LogTrace($"[Get,Stamp,{now.Ticks}] Поиск ранее принятого сообщения завершен.");
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Ошибка поиска ранее принятого сообщения Name:\"GetRequestResponse\", Subject:\"" + messageId + "\".", ex);
                    }
                }

                int? messageLink = null;
                // A new id is stored in the channel and then positively acknowledged. The ack
                // comes only after SendMessageToChannel succeeds, so a storage failure leads to
                // the negative-ack path instead.
                if (msg == null)
                {
                    // Сообщение пришло впервые, пытаемся обработать.
                    LogTrace($"[Get,Stamp,{now.Ticks}] Сообщение с таким ID не найдено. Отправка сообщения в канал.");
                    messageLink = SendMessageToChannel(messageId, responseData, responseText, responseHeaders);
                    SmevAck(true, messageId);
                    isSmevAcked = true;
                }
                else if (msg.Status.IsError || msg.Status.Value == null)
                {
                    // Обработка ранее прошла с ошибкой, переотправляем ответ.
                    LogTrace($"[Get,Stamp,{now.Ticks}] Сообщение ранее обработалось с ошибкой или со статусом null. Отправка сообщения в канал.");
                    // An earlier attempt ended in error or without a status, so the request is
                    // stored again as a fresh message and then acknowledged.
                    messageLink = SendMessageToChannel(messageId, responseData, responseText, responseHeaders);
                    SmevAck(true, messageId);
                    isSmevAcked = true;
                }
                else if (msg.Status.IsCompleted || msg.Status.IsDelivered || msg.Status.IsDeleted)
                {
                    // Сообщение уже обработано, отправка подтверждения.
                    LogTrace($"[Get,Stamp,{now.Ticks}] Сообщение было обработано. Подтверждение получения сообщения.");
                    // An already completed, delivered or deleted request is only acknowledged
                    // again, with nothing re-stored. Any other status gets neither a resend nor an
                    // ack.
                    SmevAck(true, messageId);
                    isSmevAcked = true;
                }

                // A null link compares as false, so only a positive link is looked up. The found
                // message is sent to SMEV through SendMessageToSmev on this timer thread and then
                // disposed.
                if (messageLink > 0 && Channel.FindMessage((int)messageLink) is Message queueMsg)
                {
                    SendMessageToSmev(queueMsg, cancelToken);
                    queueMsg.Dispose();
                }

            }
            catch (Exception ex)
            {
                // A negative ack goes out only when an id is known, no positive ack was sent, and
                // the SmevAckErrorEnabled setting allows it. The error is recorded on the channel
                // and not rethrown, so the timer keeps running.
                if (!string.IsNullOrEmpty(messageId) && !isSmevAcked && channel.Settings.SmevAckErrorEnabled)
                    SmevAck(false, messageId);
                var loopError = new InvalidOperationException("Возникла ошибка в цикле обработки очереди сообщений СМЭВ.", ex);
                Channel.SetError(loopError.Wrap());
                if (Channel.IsTrace) LogTrace(loopError.ToString());
            }
            finally
            {
                // The timer is restarted only while polling is active, so after OnCancel this
                // timer stays stopped.
                if (started)
                {
                    timer.Interval = returnMessage ? 1 : requestTimerInterval;
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Загрузка SOAP заголовка из строки.
        /// </summary>
        private bool TryLoadSoapEnvelope(string xml, out SoapEnvelope soap)
        {
            // Blank input or any load exception yields false, so callers treat non-SOAP responses
            // as plain text rather than as errors.
            soap = null;
            if (string.IsNullOrWhiteSpace(xml))
                return false;
            using (StringReader reader = new StringReader(xml))
            {
                var newSoap = new SoapEnvelope();
                try
                {
                    newSoap.Load(reader);
                    soap = newSoap;
                    return true;
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Выполнение подписи данных.
        /// </summary>
        /// <param name="soapMessage">Данные для подписи.</param>
        private string SignSoapMessage(string soapMessage, string certificateProp = null)
        {
            // Crypto-service mode opens a new WCF client per call and signs with the whole
            // CertNumber setting; certificateProp is not used in this mode. Errors are rethrown
            // with the collected messages, and the client is closed only if it is still open.
            if (Channel.Settings.CryptoServiceEnabled)
            {
                var client = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                client.Open();
                try
                {
                    return client.SignSmevMessage(Channel.Settings.CertNumber, soapMessage, false, "WINCRYPTO", "СМЭВ3");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
                }
                finally
                {
                    if (client.State == System.ServiceModel.CommunicationState.Opened) client.Close();
                }
            }

            // Local mode picks the certificate, optionally by the given serial. The signing thread
            // is recorded under index 0 before signing, and the signed document is returned as
            // InnerXml.
            var certificate = GetCertificate(certificateProp);
            var smevCertificate = new SmevCertificate()
            {
                Autor = "http://smev.gosuslugi.ru/actors/smev",
                Certificate = certificate
            };
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(soapMessage);
            AddSigner(0);
            SoapHeaderUtils.SignXmlSoapSmev3(doc, smevCertificate, true, "");
            return doc.InnerXml;
        }

        /// <summary>
        /// Returns the signature as base64 text encoded in bytes. isAttachHash true makes the
        /// signer embed the digest computed by GetHash. Callers either write the result to a .sig
        /// file or decode it as UTF-8 text.
        /// </summary>
        public byte[] SignData(byte[] data, bool isAttachHash)
        {
            if (Channel.Settings.CryptoServiceEnabled)
            {
                var client = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                client.Open();
                try
                {
                    return client.SignMessage(Channel.Settings.CertNumber, data, false, false, false, isAttachHash);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
                }
                finally
                {
                    if (client.State == System.ServiceModel.CommunicationState.Opened) client.Close();
                }
            }

            // Key 1 selects the data signer shared with GetHash, and the current thread is
            // recorded in the index 1 set for release in the finalizer.
            var sigKey = 1;
            AddSigner(sigKey);
            WinCryptoSignerData signer;
            lock (_signDataLock)
            {
                if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out signer, sigKey))
                {
                    var args = new WinCryptoArgs()
                    {
                        Certificate = GetCertificate(),
                        StoreLocation = StoreLocation.LocalMachine
                    };
                    signer = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(
                        new WinCryptoSignerData(args), sigKey);
                }
            }
            // The signer's Args are shared state, so SigDate and MessageDigest are set, used and
            // reset under the signer's own lock; a concurrent call cannot see another call's
            // digest.
            lock (signer.SyncRoot)
            {
                using (var srcStream = new MemoryStream(data))
                using (var dsigStream = new MemoryStream())
                using (var dsigStreamBase64 = new MemoryStream())
                using (var cryptoStream = new CryptoStream(dsigStreamBase64, new ToBase64Transform(), CryptoStreamMode.Write))
                {
                    signer.Args.SigDate = DateTime.Now;
                    // GetHash returns base64 text as bytes, so it is decoded to text and then to
                    // the raw digest bytes the signer expects.
                    if (isAttachHash)
                        signer.Args.MessageDigest = Convert.FromBase64String(Encoding.UTF8.GetString(GetHash(data)));

                    signer.Sign(srcStream, dsigStream);

                    // The per-call arguments are cleared so the next signing on this signer starts
                    // without a stale date or digest.
                    signer.Args.SigDate = null;
                    signer.Args.MessageDigest = null;

                    // The raw signature is rewound and pushed through a base64 transform.
                    // FlushFinalBlock writes the final partial block before the buffer is read;
                    // for example, a 5-byte signature becomes 8 base64 characters.
                    dsigStream.Position = 0;
                    dsigStream.CopyTo(cryptoStream);
                    cryptoStream.FlushFinalBlock();
                    return dsigStreamBase64.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the digest produced by the crypto service or by the local signer's Hash. Callers
        /// in this class decode the result as UTF-8 base64 text.
        /// </summary>
        public byte[] GetHash(byte[] data)
        {
            if (Channel.Settings.CryptoServiceEnabled)
            {
                var client = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                client.Open();
                try
                {
                    return client.GetHash(Channel.Settings.CertNumber, data, false);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
                }
                finally
                {
                    if (client.State == System.ServiceModel.CommunicationState.Opened) client.Close();
                }
            }

            var sigKey = 1;
            AddSigner(sigKey);
            // Uses the same key-1 signer object as SignData; the lookup here is not wrapped in
            // _signDataLock, but hashing itself runs under the signer's SyncRoot.
            if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out WinCryptoSignerData signer, sigKey))
            {
                var args = new WinCryptoArgs()
                {
                    Certificate = GetCertificate(),
                    StoreLocation = StoreLocation.LocalMachine
                };
                signer = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(
                    new WinCryptoSignerData(args), sigKey);
            }
            lock (signer.SyncRoot)
            {
               using (var srcStream = new MemoryStream(data))
                using (var dsigStream = new MemoryStream())
                {
                    signer.Hash(srcStream, dsigStream);
                    return dsigStream.ToArray();
                }
            }
           }

        /// <summary>
        /// With a serial, the serial must be listed in the ';'-separated CertNumber setting and is
        /// then searched in the LocalMachine My store. Without one, the cached certificate is
        /// returned or each configured serial is tried in order. Expired certificates are accepted,
        /// because validOnly is false. The store is only opened, never created.
        /// </summary>
        private X509Certificate2 GetCertificate(string certificateProp = null)
        {
            if (certificateProp != null)
            {
                // The requested serial must match an entry exactly, so "A1;B2" accepts "B2" but
                // not "b2" or " B2".
                var nums = Channel.Settings.CertNumber.Split(';');
                if (!nums.Contains(certificateProp))
                {
                    throw new ChannelSettingsException($"Указанный сертификат {certificateProp} не найден в настройках канала", "SMEV3PROD.CERT_NUMBER");
                }
                var serial = certificateProp;
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                var certificateRes = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
                store.Close();
                if (certificateRes.Count == 0)
                    throw new InvalidOperationException($"Указанный сертификат {serial} найден в настройках, но в хранилище {StoreName.My}/{StoreLocation.LocalMachine} не найден.");
                // A certificate found by explicit serial replaces the cache, so later calls
                // without a serial use it.
                _certificate = certificateRes[0];
                return certificateRes[0];
            }

            if (_certificate != null)
            {
                return _certificate;
            }

            // The first serial found in the store wins and is cached. For example, with "A1;B2"
            // where only B2 is installed, B2 is returned.
            var certs = Channel.Settings.CertNumber.Split(';');
            foreach (var serial in certs)
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                var certificateRes = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
                store.Close();
                if (certificateRes.Count != 0)
                {
                    _certificate = certificateRes[0];
                    return certificateRes[0];
                }
            }
            throw new InvalidOperationException(
                string.Format(
                    $"Ни один из указанных сертификатов { Channel.Settings.CertNumber } в настройках канала в хранилище {StoreName.My}/{StoreLocation.LocalMachine} не найден.",
                    certs,
                    StoreName.My,
                    StoreLocation.LocalMachine
                )
            );
        }

        /// <summary>
        /// Запрос на выборку ранее зарегистрированных сообщений GetRequestResponse
        /// </summary>
        private NHibernate.IQueryOver<DAO.Message, DAO.Message> DataQuery_GetRequestResponse_TakeLast1(Data.IDataQuery dataQuery, string messageId)
        {
            // Latest stored GetRequestResponse on this channel's address with Direction OUT and
            // the given Subject; ordering by LINK descending and taking one gives the most recent
            // attempt.
            return dataQuery.Open<DAO.Message>()
                .Where(m => m.Channel == this.Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "GetRequestResponse")
                .And(m => m.Subject == messageId)
                .OrderBy(m => m.LINK).Desc.Take(1) as NHibernate.IQueryOver<DAO.Message, DAO.Message>;
        }

        /// <summary>
        /// Запрос на выборку ранее зарегистрированных сообщений SendResponseRequest
        /// </summary>
        private NHibernate.IQueryOver<DAO.Message, DAO.Message> DataQuery_SendResponseRequest_TakeLast1(Data.IDataQuery dataQuery, string messageId)
        {
            // Same shape as the GetRequestResponse query, for SendResponseRequest; the
            // id-generation loop treats zero rows as meaning the id is unused.
            return dataQuery.Open<DAO.Message>()
                .Where(m => m.Channel == this.Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "SendResponseRequest")
                .And(m => m.Subject == messageId)
                .OrderBy(m => m.LINK).Desc.Take(1) as NHibernate.IQueryOver<DAO.Message, DAO.Message>;
        }
        /// <summary>
        /// Отправка сообщения в канал.
        /// </summary>
        private int? SendMessageToChannel(string messageId, byte[] responseData, string responseText, NameValueCollection responseHeaders)
        {
            // Инициализация сообщения.
            string ns = null;
            string ver = null;

            // A new outgoing message is prepared and named GetRequestResponse, with the SMEV
            // message id as Subject, which is the key the polling loop looks up, and addressed to
            // the configured producer. Each failure below sets ERROR and saves before rethrowing,
            // so the next poll of the same id retries it.
            Message msg = new Message();
            MessageSender.PrepareSendMessage(Channel, msg, cancelToken);
            msg.Name = "GetRequestResponse";
            msg.Subject = messageId;
            msg.To = Channel.Settings.Producer;

            // Разбор SOAP сообщения.
            if (string.IsNullOrWhiteSpace(responseText))
                throw new MessageContentException(string.Format("Пустой контент сообщения."));
            // The namespace is extracted from the raw response text before any MTOM splitting.
            if (Channel.Settings.SaveNamespace)
            {
                var namespaceAndVersion = XmlNamespaceHelper.ExtractNamespaceAndVersion(responseText, channel);
                ns = namespaceAndVersion.Namespaces;
                ver = namespaceAndVersion.Version;
            }
            Channel.SaveMessage(msg, cancelToken); // после сохранения видно, в какую папку отправлять.
            if (Channel.IsTrace) LogTrace($"Сохранено ответное сообщение GetRequestResponse {msg}");

            // Сохраняем заголовки.
            foreach (var key in responseHeaders.AllKeys)
            {
                var prop = new MessageProperty(msg.LINK);
                prop.Name = "HttpHeader." + key;
                prop.Value = responseHeaders[key];
                msg.AddNewProperty(prop);
            }
            if (Channel.Settings.SaveNamespace && !string.IsNullOrEmpty(ns))
            {
                msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = "NAMESPACE", Format = ver, Value = ns });
            }
            Channel.SaveMessage(msg, cancelToken);
            if (Channel.IsTrace) LogTrace($"Сохранены свойства в кол-ве {msg.Properties.Length} сообщения {msg}");

            // Разбор тела с учетом MTOM.
            MimeEntity part;
            using (var responseStream = new System.IO.MemoryStream(responseData))
            {
                // The body is parsed using the HTTP Content-Type header, so a multipart MTOM reply
                // and a plain SOAP reply take the same path.
                try { part = MimeEntity.Load(MimeKit.ContentType.Parse(responseHeaders["Content-Type"]), responseStream); }
                catch (Exception ex)
                {
                    msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw;
                }
            }

            // Сохранение MTOM сообщения.
            MtomSoapEnvelop envelope = null;
            // An empty multipart is recorded as ERROR and saved before the exception escapes.
            if (part is Multipart && ((Multipart)part).Count == 0)
            {
                var emptyError = new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseText);
                msg.SetStatus(MessageStatus.ERROR.ToString(), emptyError.ToString());
                Channel.SaveMessage(msg, cancelToken);
                throw emptyError;
            }
            using (MessageContent content = new MessageContent(msg.LINK))
            {
                try
                {
                    // For MTOM, responseText is replaced by the text of the first part, so
                    // envelope parsing and Length both use the SOAP part. The comment records the
                    // boundary and the content id of that part.
                    if (part is Multipart)
                    {
                        var soapPart = (MimePart)((Multipart)part)[0];

                        using (StreamReader reader = new StreamReader(soapPart.Content.Open(), Encoding.UTF8))
                        {
                            content.Value = new StringReader(responseText = reader.ReadToEnd());
                        }
                        content.Name = "response.xml";
                        content.Type = soapPart.Headers[HeaderId.ContentType];
                        content.Length = responseText.Length;
                        content.Comment = $"Файл MTOM из {part.ContentType.Boundary}\\{soapPart.ContentId}";
                    }
                    else
                    {
                        content.Name = "response.xml";
                        content.Type = responseHeaders["Content-Type"];
                        content.Length = responseText.Length;
                        content.Value = new StringReader(responseText);
                    }
                }
                catch (Exception ex)
                {
                    msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw;
                }

                try
                {
                    // A parse failure is reported and logged but not thrown. envelope stays null,
                    // so response.xml is still saved while the MTOM and file-storage attachment
                    // loops below are skipped.
                    envelope = MtomSoapEnvelop.Parse(responseText, Channel.Settings.Smev3Version);
                    if (Channel.IsTrace) LogTrace($"Найден SOAP контент {content} сообщения {msg}");
                }
                catch (Exception ex)
                {
                    var parseError = new InvalidOperationException("Ошибка при разборе SOAP-заголовка MTOM сообщения.", ex);
                    Channel.SetError(parseError.Wrap());
                    LogError(parseError);
                }
                Channel.SaveMessageContent(content, cancelToken);
                if (Channel.IsTrace) LogTrace($"Сохранен контент {content} сообщения {msg}");
                Channel.RereadMessage(msg, cancelToken);
                if (Channel.IsTrace) LogTrace($"Перечитали сообщение {msg}");
            }

            if (Channel.IsTrace) LogTrace($"Количество вложений в MTOM {envelope?.Attachments.Count ?? 0}");
            // Получение вложений MTOM.
            if ((envelope != null) && (part is Multipart multipart))
            {
                // Attachments start at part 1, after the SOAP root. Each part is matched to the
                // envelope by ContentId, which takes the attachment's name, or by SignContentId,
                // which takes the name plus ".sig". Unmatched parts are named by their content id,
                // and more than one match throws.
                for (int i = 1; i < multipart.Count; i++)
                {
                    var attachmentPart = (MimePart)multipart[i];
                    if (Channel.IsTrace) LogTrace($"Сохранение MTOM контента {attachmentPart.ContentId}");
                    var attach = envelope.Attachments.SingleOrDefault(candidate => (candidate.ContentId == attachmentPart.ContentId) || (candidate.SignContentId == attachmentPart.ContentId));
                    var attachmentName = attach != null
                            ? attach.ContentId == attachmentPart.ContentId ? attach.Name : attach.Name + ".sig"
                            : attachmentPart.ContentId;

                    try
                    {
                        byte[] data;
                        using (MemoryStream contentStream = new MemoryStream())
                        {
                            // DecodeTo removes the transfer encoding, so stored data is the
                            // original file bytes.
                            attachmentPart.Content.DecodeTo(contentStream);
                            contentStream.Position = 0;
                            data = contentStream.ToArray();
                        }

                        // The multipart boundary serves as the directory name, and isMtom marks
                        // the stored comment as MTOM.
                        SaveContent(msg.LINK, msg.Subject, data, data.Length, multipart.ContentType.Boundary, attachmentName, true);
                    }
                    catch (Exception ex)
                    {
                        msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                        Channel.SaveMessage(msg, cancelToken);
                        throw;
                    }
                }
            }

            if (Channel.IsTrace) LogTrace($"Количество вложений на ФХ {envelope?.FSAttachments.Count ?? 0}");
            // Получение вложений ФХ.
            if ((envelope != null) && (envelope.FSAttachments.Count > 0))
            {
                foreach (var fsAttachment in envelope.FSAttachments)
                {
                    if (Channel.IsTrace) LogTrace($"Загрузка с ФХ файла {fsAttachment.FileName}");
                    try
                    {
                        // The source is chosen by the same HttpS3Url setting as uploads. S3 uses
                        // the key "uuid/filename" with the envelope's credentials, FTP the uuid
                        // directory.
                        if (!string.IsNullOrWhiteSpace(channel.Settings.HttpS3Url))
                        {
                            try
                            {
                                var fileKey = $"{fsAttachment.Uuid}/{fsAttachment.FileName}";
                                LogTrace($"Сформированный fileKey для загрузки с S3: {fileKey}");                                
                                var fileInfo = downloadHttpS3Adapter.DownloadFile(fsAttachment.UserName, fsAttachment.Password, fsAttachment.FileName, fileKey);
                                SaveContent(msg.LINK, msg.Subject, fileInfo.FileContent, fileInfo.FileContent.Length, fsAttachment.Uuid, fsAttachment.FileName);
                            }
                            catch (Exception ex)
                            {
                                // The S3 URL is logged for diagnosis, and the error is wrapped so
                                // the outer catch records it on the message.
                                LogTrace($"Ошибка загрузки с ФХ S3 [{downloadHttpS3Adapter.Url}{fsAttachment.Uuid}/{fsAttachment.FileName}]");
                                throw new Exception("Ошибка загрузки с ФХ S3", ex);
                            }                                                           
                        }
                        else
                        {
                            var fileInfo = downloadFtpAdapter.DownloadFile(fsAttachment.Uuid, fsAttachment.FileName, fsAttachment.UserName, fsAttachment.Password, cancelToken);
                            SaveContent(msg.LINK, msg.Subject, fileInfo.FileContent, fileInfo.FileContent.Length, fsAttachment.Uuid, fsAttachment.FileName);
                        }

                    }
                    catch (Exception ex)
                    {
                        msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                        Channel.SaveMessage(msg, cancelToken);
                        throw;
                    }
                }
            }

            // Помещаем сообщение в БД, готовое к отправке.
            return Channel.SendMessage(msg.LINK, cancelToken);
        }

        /// <summary>
        /// Вызов метода AckRequest для подтверждения получения сообщения из СМЭВ.
        /// </summary>
        /// <param name="accepted">Прием сообщения</param>
        /// <param name="messageId">Номер сообщения</param>
        private void SmevAck(bool accepted, string messageId)
        {
            // Builds a signed AckRequest and sends it with the polling token. Failures are
            // reported to the channel and not thrown, so the caller still counts the ack as sent.
            // The UTC tick count only tags the trace lines.
            var now = DateTime.UtcNow;
            try
            {
                var request = templates.AckRequest(accepted, messageId);

                request = SignSoapMessage(request);

                var requestHeaders = new NameValueCollection(addHeaders);
                requestHeaders.Add("SOAPAction", smev3Adapter.AckAction);
                if (Channel.IsTrace)
                {
                    LogTrace($"[Ack,Stamp,{now.Ticks}] Отправляемые заголовки (дополнительные):{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Ack,Stamp,{now.Ticks}] Отправляемый запрос:{Environment.NewLine}{request}");
                }

                NameValueCollection responseHeaders;
                var response = smev3Adapter.SendMessage(request, Channel.Settings.Wsdl, ref requestHeaders, cancelToken, out responseHeaders);
                if (Channel.IsTrace)
                {
                    LogTrace($"[Ack,Stamp,{now.Ticks}] Отправляемые заголовки:{Environment.NewLine}{ToString(requestHeaders)}");
                    LogTrace($"[Ack,Stamp,{now.Ticks}] Полученные заголовки:{Environment.NewLine}{ToString(responseHeaders)}");
                    LogTrace($"[Ack,Stamp,{now.Ticks}] Полученный ответ на запрос:{Environment.NewLine}{response}");
                }
            }
            catch (Exception ex)
            {
                var ackError = new InvalidOperationException($"Ошибка при отправке в СМЭВ Ack сообщения (accepted=\"{accepted}\").", ex);
                Channel.SetError(ackError.Wrap());
                if (Channel.IsTrace) LogTrace(ackError.ToString());
            }
        }

        /// <summary>
        /// Сохранение контента.
        /// </summary>
        private void SaveContent(int messageLink, string messageSubject, byte[] contentData, int contentLength, string dirName, string fileName, bool isMtom = false)
        {
            var settings = Channel.Settings;
            UploadService.Client.UploadClient uploadClient = null;
            UriBuilder downloadUrl = null;
            // For UploadService storage, a client is created and optionally logged in.
            // ContentStorageUrlCreds splits at the first colon only, so "u:p:x" gives user "u" and
            // password "p:x". Downloads are linked through UploadService.ashx/DownloadFile with a
            // fileLink query.
            if (settings.ContentStorageType == StorageType.UploadService)
            {
                uploadClient = new UploadService.Client.UploadClient(settings.ContentStorageUrl)
                {
                    ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection(),
                };
                if (settings.ContentStorageUrlCreds.Length > 0)
                {
                    var creds = settings.ContentStorageUrlCreds.Split(new[] { ':' }, 2);
                    uploadClient.Login(creds[0], creds.Length > 1 ? creds[1] : "");
                }
                downloadUrl = new UriBuilder(new Uri(uploadClient.Url));
                downloadUrl.Path = Path.Combine(downloadUrl.Path, "UploadService.ashx/DownloadFile");
            }
            bool isZip = false;
            using (var contentStream = new MemoryStream(contentData))
            {
                // The data is saved as one file unless unpacking is on, keeping the zip is off,
                // and the data is a zip; IsZipFile runs only in that case. With unpacking and
                // keeping the zip both on, the archive is stored whole, and isZip stays false, so
                // it is not unpacked.
                if (!(settings.AttachmentUnpackEnabled && !settings.AttachmentSaveZipEnabled) || !(isZip = Ionic.Zip.ZipFile.IsZipFile(contentStream, false)))
                {
                    // Сохранение одиночного файла.
                    using (MessageContent content = new MessageContent(messageLink))
                    {
                        // Database storage, or a file name matching an ignore mask, stores the
                        // bytes inline as base64; FileSystem and UploadService otherwise store a
                        // link.
                        var ignorePiece = settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(fileName, settings.ContentStorageTypeIgnoreMask);
                        var contentValue = "Ссылка на файл";
                        if (settings.ContentStorageType == StorageType.FileSystem && !ignorePiece)
                        {
                            // Files go under ContentStorageDir\IN\subject\dirName\fileName. The
                            // path check rejects names that resolve outside IN, such as ones
                            // containing "..".
                            var filePath = Path.Combine(settings.ContentStorageDir, "IN", messageSubject, dirName, fileName);
                            EnsurePathInsideDir(Path.Combine(settings.ContentStorageDir, "IN"), filePath);
                            try
                            {
                                FileAdapter.SaveFile(filePath, contentData);
                            }
                            catch (Exception ex)
                            {
                                throw new InvalidOperationException($"Ошибка сохранения контента в файл \"{filePath}\".", ex);
                            }
                            // The stored content is an internet shortcut pointing at the file, so
                            // Length is 0 while FileSize holds the real byte count.
                            content.Name = $"{fileName}.url";
                            content.Type = "text/plain";
                            content.FileSize = contentLength;
                            content.Length = 0;
                            content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL=file://{filePath}");
                        }
                        else if (settings.ContentStorageType == StorageType.Database | ignorePiece)
                        {
                            content.Name = fileName;
                            content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
                            string bodyValueBase64 = System.Convert.ToBase64String(contentData);
                            // FileSize holds the raw byte length and Length holds the base64
                            // length. For example, 3 raw bytes give FileSize 3 and Length 4.
                            content.FileSize = contentLength;
                            content.Length = bodyValueBase64.Length;
                            content.Value = new StringReader(bodyValueBase64);
                            contentValue = "Файл";
                        }
                        else if (settings.ContentStorageType == StorageType.UploadService)
                        {
                            // CalcMd5Hash rewinds the stream after hashing, so the upload reads
                            // the data from the start.
                            var url = uploadClient.UploadFile("RMS", new UploadService.Client.DTO.UploadFileInfo { FileName = fileName, Checksum = CalcMd5Hash(contentStream), Size = contentLength }, contentStream, false, true);
                            downloadUrl.Query = $"fileLink={url}";
                            content.Name = $"{fileName}.url";
                            content.Type = "text/plain";
                            content.FileSize = contentLength;
                            content.Length = 0;
                            content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL={downloadUrl}");
                        }
                        // The comment labels the origin as MTOM or ФХ (file storage) and records
                        // the directory and name.
                        content.Comment = $"{contentValue} {(isMtom ? "MTOM" : "ФХ")} из {dirName}\\{fileName}";
                        Channel.SaveMessageContent(content, cancelToken);
                    }
                }

                // Сохранение файлов из zip-архива.
                if (settings.AttachmentUnpackEnabled && isZip)
                {
                    // The stream is rewound because IsZipFile has read it. Entry names are decoded
                    // with code page 866, and UTF-8 where needed.
                    contentStream.Position = 0;
                    using (Ionic.Zip.ZipFile zipFile = Ionic.Zip.ZipFile.Read(contentStream, new Ionic.Zip.ReadOptions() { Encoding = Encoding.GetEncoding(866) }))
                    {
                        zipFile.AlternateEncoding = Encoding.UTF8;
                        zipFile.AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary;
                        foreach (var zipEntry in zipFile.Entries)
                        {
                            using (MessageContent content = new MessageContent(messageLink))
                            using (MemoryStream fileContentData = new MemoryStream())
                            {
                                zipEntry.Extract(fileContentData);
                                fileContentData.Position = 0;
                                var ignorePiece = settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(zipEntry.FileName, settings.ContentStorageTypeIgnoreMask);
                                var contentValue = "Ссылка на файл";
                                if (settings.ContentStorageType == StorageType.FileSystem && !ignorePiece)
                                {
                                    // Entries go in a folder named after the archive inside
                                    // dirName, and each resolved path is checked against IN in the
                                    // same way as single files.
                                    var filePath = Path.Combine(settings.ContentStorageDir, "IN", messageSubject, dirName, fileName, zipEntry.FileName);
                                    EnsurePathInsideDir(Path.Combine(settings.ContentStorageDir, "IN"), filePath);
                                    try
                                    {
                                        FileAdapter.SaveFile(filePath, fileContentData);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new InvalidOperationException($"Ошибка сохранения контента в файл \"{filePath}\".", ex);
                                    }
                                    content.Name = $"{zipEntry.FileName}.url";
                                    content.Type = "text/plain";
                                    content.FileSize = (int)zipEntry.UncompressedSize;
                                    content.Length = 0;
                                    content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL=file://{filePath}");
                                }
                                else if (settings.ContentStorageType == StorageType.Database | ignorePiece)
                                {
                                    content.Name = zipEntry.FileName;
                                    content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
                                    string bodyValueBase64 = System.Convert.ToBase64String(fileContentData.ToArray());
                                    // The entry's uncompressed size, a long, is cast to int for
                                    // FileSize.
                                    content.FileSize = (int)zipEntry.UncompressedSize;
                                    content.Length = bodyValueBase64.Length;
                                    content.Value = new StringReader(bodyValueBase64);
                                    contentValue = "Файл";
                                }
                                else if (settings.ContentStorageType == StorageType.UploadService)
                                {
                                    // The MD5 helper rewinds fileContentData, so the upload sends
                                    // the whole extracted entry.
                                    var url = uploadClient.UploadFile("RMS", new UploadService.Client.DTO.UploadFileInfo { FileName = zipEntry.FileName, Checksum = CalcMd5Hash(fileContentData), Size = zipEntry.UncompressedSize }, fileContentData, false, true);
                                    downloadUrl.Query = $"fileLink={url}";
                                    content.Name = $"{zipEntry.FileName}.url";
                                    content.Type = "text/plain";
                                    content.FileSize = (int)zipEntry.UncompressedSize;
                                    content.Length = 0;
                                    content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL={downloadUrl}");
                                }
                                content.Comment = $"{contentValue} {(isMtom ? "MTOM" : "ФХ")} из {dirName}\\{fileName}\\{zipEntry.FileName}";
                                Channel.SaveMessageContent(content, cancelToken);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hashes from the stream's current position and returns lowercase hex, 32 characters for
        /// MD5. It then sets Position to 0, so the stream must be seekable.
        /// </summary>
        public static string CalcMd5Hash(System.IO.Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(stream);
                foreach (byte t in data)
                    sb.Append(t.ToString("x2"));
            }
            stream.Position = 0;
            return sb.ToString();
        }

        /// <summary>
        /// Both paths are made absolute, which resolves ".." segments, and a separator is appended
        /// to the root so a sibling such as IN2 is not accepted. For example, with root C:\s\IN\,
        /// C:\s\IN2\x fails. The comparison ignores case.
        /// </summary>
        private static void EnsurePathInsideDir(string baseDir, string filePath)
        {
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Путь \"{filePath}\" выходит за пределы каталога хранилища \"{baseDir}\".");
        }

        /// <summary>
        /// Each ';'-separated mask is an unanchored regular expression, so "\.pdf$" matches "a.pdf"
        /// and "pdf" matches any name containing it. An empty list never matches.
        /// </summary>
        private static bool CheckIgnoreMask(string value, string maskList)
        {
            if (String.IsNullOrEmpty(maskList)) return false;
            var masks = maskList.Split(';');
            foreach (var mask in masks)
            {
                if (Regex.IsMatch(value, mask)) return true;
            }
            return false;
        }

        /// <summary>
        /// Преобразование пары имя=значение в строку.
        /// </summary>
        private static string ToString(NameValueCollection nv)
        {
            // One "name: value" line per key, for trace output; NameValueCollection.Get joins
            // multiple values of one key with commas.
            StringBuilder sb = new StringBuilder();
            foreach (string key in nv)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(key).Append(": ").Append(nv.Get(key));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Подготовка MTOM параметров запроса из файлов вложения.
        /// </summary>
        /// <param name="attachmentHeaders">Заголовки вложений, с готовыми контентами и данными.</param>
        /// <param name="requestXml">Xml SOAP-запроса с заголовком и телом.</param>
        /// <param name="requestData">По ссылке - сериализованное представление тела и вложения запроса.</param>
        /// <param name="requestHeaders">По ссылке - дополнительные HTTP-заголовки запроса для отправки.</param>
        private void PrepareMtom(List<AttachmentHeader> attachmentHeaders, string requestXml, ref byte[] requestData, ref NameValueCollection requestHeaders)
        {
            // Builds the multipart/related body by hand. First comes the root part with the SOAP
            // XML and a fixed Content-ID that the start parameter refers to; then, for each
            // attachment, its headers, raw bytes and a CRLF; and finally the closing delimiter.
            string CRLF = "\r\n";
            // Случайный boundary для данного тела запроса.
            var boundary = "=-" + Guid.NewGuid().ToString();
            var boundaryValue = "--" + boundary;

            StringBuilder sbody = new StringBuilder();

            // Пишем тело соап-запроса, которое разделено на два тела - ref на свойство application/xop+xml с xml-заголовком и тело собственно файла.
            // Основное тело сообщения.
            using (var requestStream = new System.IO.MemoryStream())
            {
                byte[] data = null;

                sbody.Append(boundaryValue).Append(CRLF);
                sbody.Append("Content-Type: application/xop+xml; charset=UTF-8; type=\"text/xml\"").Append(CRLF);
                sbody.Append("Content-Transfer-Encoding: binary").Append(CRLF);
                sbody.Append("Content-ID: <root.message@cxf.apache.org>").Append(CRLF).Append(CRLF);
                sbody.Append(requestXml).Append(CRLF);
                // data is reused as a scratch buffer; each header block is UTF-8 encoded and
                // written, then the builder is cleared for the next block.
                requestStream.Write(data = Encoding.UTF8.GetBytes(sbody.ToString()), 0, data.Length);
                sbody.Clear();

                // Каждое присоединенное тела разделяется на три тела - заголовок типа application/octet-stream, binary-сериализованный файл и завершительное тело.
                foreach (var attachmentHeader in attachmentHeaders)
                {

                    sbody.Append(boundaryValue).Append(CRLF);

                    sbody.Append("Content-Type: application/octet-stream; name=").Append(attachmentHeader.FileName).Append(CRLF);
                    sbody.Append("Content-Transfer-Encoding: binary").Append(CRLF);
                    sbody.Append("Content-ID: <").Append(attachmentHeader.ContentId).Append(">").Append(CRLF);
                    sbody.Append("Content-Disposition: attachment; name=\"").Append(attachmentHeader.FileName).Append("\"; filename=\"").Append(attachmentHeader.FileName).Append("\"").Append(CRLF).Append(CRLF);

                    requestStream.Write(data = Encoding.UTF8.GetBytes(sbody.ToString()), 0, data.Length);
                    sbody.Clear();


                    // Запись данных файла во временный поток.
                    requestStream.Write(attachmentHeader.ContentObject, 0, attachmentHeader.ContentObject.Length);

                    // Завершительное тело контента файла.
                    requestStream.Write(data = Encoding.UTF8.GetBytes(CRLF), 0, data.Length);
                }

                sbody.Append(boundaryValue).Append("--");
                requestStream.Write(data = Encoding.UTF8.GetBytes(sbody.ToString()), 0, data.Length);
                requestData = requestStream.ToArray();
            }

            // These headers are appended to the per-request copy that already holds SOAPAction;
            // the boundary here is given without the leading dashes.
            requestHeaders.Add("Content-Type", $"multipart/related; type=\"application/xop+xml\"; start=\"<root.message@cxf.apache.org>\"; start-info=\"text/xml\"; boundary=\"{boundary}\"");
            requestHeaders.Add("MIME-Version", "1.0");
        }

        private void EnableStaticSigner()
        {
            // This is a static switch on SoapHeaderUtils, set once per constructed processor.
            SoapHeaderUtils.IsEnabledStaticSigner = true;
        }

        private void AddSigner(int qNum)
        {
            // The current managed thread id is recorded in the set for signer index 0, 1 or 2. The
            // update function returns the existing value, so repeated calls change nothing, and
            // any other index is ignored.
            if (qNum == 0)
                _threadSigners0.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (i, b) => b);
            else if (qNum == 1)
                _threadSigners1.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (i, b) => b);
            else if (qNum == 2)
                _threadSigners2.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (i, b) => b);
        }

        public void Dispose()
        {
            // Dispose suppresses finalization, so the per-thread signer release in the finalizer
            // runs only when the object is collected without Dispose being called.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MessageProcessor()
        {
            // Walks the recorded thread ids of each set and passes them to
            // ThreadedObject.FreeObjectIfNeed with the type and index shown, then runs the shared
            // dispose path without touching managed members.
            foreach (var pair in _threadSigners0)
            {
                ThreadedObject<WinCryptoSigner, int>.FreeObjectIfNeed(pair.Key, 0);
            }
            foreach (var pair in _threadSigners1)
            {
                ThreadedObject<WinCryptoSignerData, int>.FreeObjectIfNeed(pair.Key, 1);
            }
            foreach (var pair in _threadSigners2)
            {
                ThreadedObject<WinCryptoSigner, int>.FreeObjectIfNeed(pair.Key, 0);
            }
            Dispose(false);
        }

        /// <summary>
        /// Makes Dispose(bool) run its work at most once, even if it is called from both Dispose
        /// and the finalizer.
        /// </summary>
        private bool disposed;

        private void Dispose(bool disposing)
        {
            // The managed part stops and disposes the timers and disposes the web and FTP
            // adapters. disposed is set in finally, so a throwing Dispose is not retried.
            if (disposed) return;

            try
            {
                if (disposing)
                {
                    OnCancel();
                    foreach (var rt in requestTimers)
                    {
                        rt.Dispose();
                    }
                    webAdapter.Dispose();
                    uploadFtpAdapter.Dispose();
                    downloadFtpAdapter.Dispose();
                }
            }
            finally
            {
                disposed = true;
            }
        }
    }
}
