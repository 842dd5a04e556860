/*
 * Moves messages between a message channel and the SMEV 3 web service. Outgoing messages arrive
 * through ReceiveMessage into SendMessageToSmev. It uploads reference attachments over FTP, stores
 * a signed SendResponseRequest envelope as request.xml, posts it through smev3Adapter and returns
 * a correlated SendResponseResponse. Incoming requests are polled by one-shot timers that
 * StartRequestSmevMessages must start. Each timer sends a signed GetRequest for its selector
 * group, stores a returned request through SendMessageToChannel and SaveContent, acknowledges it,
 * passes the result back to SendMessageToSmev and restarts itself. Signing and hashing use a
 * remote crypto service or a local certificate, as the channel settings choose.
 */
namespace Smev3Producer.Addin
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml;
    using Ionic.Zip;
    using Allabex.Core.Smev;
    using Allabex.Core.Smev.Utils;
    using Allabex.RemoteMessaging;
    using Allabex.RemoteMessaging.Adapters;
    using Allabex.RemoteMessaging.Data;
    using Allabex.RemoteMessaging.Lib;
    using Allabex.RemoteMessaging.Services;
    using Allabex.RemoteMessaging.Services.Channels;
    using Allabex.UploadService.Client;
    using Allabex.UploadService.Client.DTO;
    using Allabex.WinCrypto;
    using Microsoft.Web.Services3;
    using MimeKit;
    using MimeKit.Utils;
    using NHibernate;
    using Smev3Producer.Addin.Adapters;

    #region MessageProcessor

    /// <summary>
    /// Класс обрабатывающий сообщения.
    /// </summary>
    public sealed class MessageProcessor : MessageReceiverBase<ServiceChannel>, IDisposable
    {
        #region Fields

        #region Ecpc

        /// <summary>
        /// Объект блокировки.
        /// </summary>
        private static readonly object SemaphorGenUuid = new object();

        #endregion

        /// <summary>
        /// Message service that supplies the configuration, including TempDir, where every
        /// temporary file of this class is written, and the proxy settings read in the constructor.
        /// </summary>
        private IMessageService service;

        /// <summary>
        /// Transport for all SOAP exchanges: the outgoing SendResponseRequest, the polling
        /// GetRequest and every Ack go through it. The constructor rejects null.
        /// </summary>
        private Smev3Adapter smev3Adapter;

        /// <summary>
        /// Builds the SOAP envelopes (SendResponseRequest, GetRequest, Ack) and extracts the
        /// message id from a GetRequest response.
        /// </summary>
        private Templates templates;

        /// <summary>
        /// One-shot scan timers, threadCount of them per selector group. InitTimers builds them
        /// once, and they are started, stopped and disposed together.
        /// </summary>
        private List<ValueTimer> requestTimers;

        /// <summary>
        /// Scan interval in milliseconds, set by StartRequestSmevMessages. A timer that has just
        /// received a message runs again after 1 ms, and it falls back to this value once a poll
        /// returns nothing.
        /// </summary>
        private double requestTimerInterval;

        /// <summary>
        /// Token passed to StartRequestSmevMessages. Every timer run, acknowledgement and channel
        /// save on the polling path uses it, and its Cancelled event stops the timers.
        /// </summary>
        private ReliableToken cancelToken;

        /// <summary>
        /// True between StartRequestSmevMessages and OnCancel. Timer handlers read it to decide
        /// whether to restart themselves.
        /// </summary>
        private bool started;

        /// <summary>
        /// Upload adapter for the attachments of outgoing messages; only its UploadProgress event
        /// is written to the trace log.
        /// </summary>
        private FtpAdapter uploadFtpAdapter;

        /// <summary>
        /// Download adapter for the FTP attachments listed in incoming envelopes; only its
        /// DownloadProgress event is written to the trace log.
        /// </summary>
        private FtpAdapter downloadFtpAdapter;

        /// <summary>
        /// Web adapter configured in the constructor with an optional proxy, a timeout and
        /// Expect100Continue, and disposed in Dispose. Attachment downloads in SendMessageToSmev
        /// use Channel.GetWebAdapter() instead.
        /// </summary>
        public WebAdapter webAdapter;

        /// <summary>
        /// Extra HTTP headers, parsed once from the channel settings and sent with every request
        /// through smev3Adapter. The GetRequest path adds SOAPAction to a copy, so this shared
        /// collection stays unchanged while several timers run.
        /// </summary>
        private NameValueCollection addHeaders;

        /// <summary>
        /// Set once Dispose has run; any later Dispose call then returns at once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Scan timer that carries the selector group it polls for. AutoReset is false, so each
        /// Start fires the timer once, and requestTimer_Elapsed restarts it.
        /// </summary>
        private class ValueTimer : System.Timers.Timer
        {
            /// <summary>
            /// Источники данных, выборка по которым разрешена для данного таймера.
            /// </summary>
            public string[] Selector;
        }

        #endregion

        #region Ctors

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="channel">Канал обрабатываемых сообщений.</param>
        public MessageProcessor(IMessageService service, ServiceChannel channel, Smev3Adapter smev3Adapter, Templates templates) : base(channel)
        {
            if (smev3Adapter == null)
                throw new ArgumentNullException("smev3Adapter");

            this.service = service;
            this.smev3Adapter = smev3Adapter;
            this.templates = templates;

            uploadFtpAdapter = new FtpAdapter(service, channel);
            // Progress lines are written only for files with a positive size; reports of size zero
            // are dropped.
            uploadFtpAdapter.UploadProgress += delegate(object s, FtpProgressEventArgs e)
            {
                if (e.FileSize > 0)
                    LogTrace(string.Format("Загрузка на Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
            };

            downloadFtpAdapter = new FtpAdapter(service, channel);
            downloadFtpAdapter.DownloadProgress += delegate(object s, FtpProgressEventArgs e)
            {
                if (e.FileSize > 0)
                    LogTrace(string.Format("Загрузка с Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
            };

            webAdapter = new WebAdapter(channel);

            // Активируем прокси-сервер, если в свойства провайдера указан адрес прокси-сервера.
            if (channel.Settings.UseWebProxy)
            {
                // The proxy comes from the service-wide settings, not from the channel. It is
                // applied only when the channel enables UseWebProxy.
                ServiceInfo info = service.GetInfo();
                WebProxySettings webProxySettings = info.WebProxySettings;
                webAdapter.WebProxy = webProxySettings.CreateWebProxy();
            }
            // HttpTimeout is converted to whole seconds and any fraction is dropped: 90.7 s
            // becomes 90.
            webAdapter.Timeout = (int)channel.Settings.HttpTimeout.TotalSeconds;
            webAdapter.Expect100Continue = channel.Settings.Expect100Continue;

            // Разбираем дополнительные заголовки.
            addHeaders = ParseHeaders();

            // Инициализируем таймеры сканирования.
            InitTimers(channel.Settings.ScanThreads, channel.Settings.ScanThreadsSelector);
        }

        /// <summary>
        /// Reads the Headers setting as keys and values alternating between backslashes, e.g.
        /// X-A\1\X-B\2 gives X-A=1 and X-B=2. A setting without any backslash yields an empty
        /// collection. A trailing key with no value is dropped, an empty key causes its value to be
        /// skipped, and a repeated key keeps its last value.
        /// </summary>
        private NameValueCollection ParseHeaders()
        {
            NameValueCollection headers = new NameValueCollection();
            string[] split = Channel.Settings.Headers.Split('\\');
            if (split.Length > 1)
            {
                string key = "";
                for (int i = 0; i < split.Length; i++)
                {
                    if (i % 2 == 0)
                    {
                        key = split[i];
                        continue;
                    }
                    if (!String.IsNullOrEmpty(key))
                        headers[key] = split[i] ?? "";
                }
            }
            return headers;
        }

        /// <summary>
        /// Reports the started flag, which StartRequestSmevMessages sets and OnCancel clears.
        /// </summary>
        public bool IsStarted
        {
            get { return started; }
        }

        /// <summary>
        /// Инициализация таймеров сканирования.
        /// </summary>
        private void InitTimers(int threadCount, string scanThreadsSelector)
        {
            // Builds threadCount timers for each selector group. For example, "A|B;ALL" with
            // threadCount 2 gives four timers: two polling A|B and two polling ALL.
            requestTimers = new List<ValueTimer>();

            String[] groupTexts = scanThreadsSelector.Split(';');
            // Each ';'-separated group must be either the single word ALL or two non-empty parts
            // split by '|'. An empty group, a lone value other than ALL, or a pair with an empty
            // side aborts construction with a SettingsException. An empty setting splits into one
            // empty group and so is rejected as well.
            List<String[]> groups = new List<string[]>(groupTexts.Select(v => v.Split('|')));

            // Проверяем, есть ли проблема в конфигурации селекторов, с пустой группой селекторов.
            if (groups.Any(s => (s.Length == 0) ||
                    (s.Length == 1 && !s[0].Equals("ALL")) ||
                    (s.Length == 2 && (string.IsNullOrEmpty(s[0]) || string.IsNullOrEmpty(s[1])))
                    ))
                throw new SettingsException("Неправильно указана настройка", "SMEV3CONS.SCAN.THREADS.SELECTOR");

            if (groups.Count == 0)
                groups.Add(new string[] { "ALL" });

            foreach (string[] selector in groups)
            {
                for (int i = 0; i < threadCount; i++)
                {
                    // Timers are created stopped; StartRequestSmevMessages sets their interval and
                    // starts them.
                    ValueTimer timer = new ValueTimer
                        {
                            AutoReset = false,
                            Selector = selector
                        };
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(requestTimer_Elapsed);
                    requestTimers.Add(timer);
                }
            }
        }

        #endregion

        #region MessageReceiverBase overrides

        /// <summary>
        /// Every message the base receiver hands over is forwarded to SendMessageToSmev. The
        /// response message it builds, or null if building the response failed, goes back to the
        /// caller.
        /// </summary>
        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            return SendMessageToSmev(msg, reliable);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Отправка сообщения вызова удаленного метода.
        /// </summary>
        /// <param name="reliable">Объект для контроля надежности.</param>
        /// <returns>Сообщение ответа.</returns>
        public Message SendMessageToSmev(Message msg, ReliableToken reliable)
        {
            // Both arguments are checked before the try block, so a null argument throws without
            // any status being set or saved.
            if (msg == null)
                throw new ArgumentNullException("msg");
            if (reliable == null)
                throw new ArgumentNullException("reliable");

            string messageUuid;
            NameValueCollection responseHeaders;
            String responseText;
            // Временные файлы вложений, удаляются после отправки (ошибка удаления не меняет результат).
            List<string> tempFiles = new List<string>();

            try
            {
                // Validation and the content check run inside the try block, so a failure marks
                // the message ERROR and the finally block saves it.
                MessageValidator.CheckReceiveMessage(Channel.GetInfo(), msg);
                if (msg.Contents.Count() == 0)
                    throw new MessageException(String.Format("Отсутствует контент сообщения {0}.", msg));

                // Ссылки-вложения
                List<RefAttachmentHeader> refHeaders = new List<RefAttachmentHeader>();
                // Reference attachments are the properties starting with {REF_ATTACHMENT} (a path
                // or URL in the value), followed by those starting with {REF_ATTACHMENT_TEXT}
                // (literal text in the value). The text prefix is not caught by the first filter,
                // because the plain prefix ends in '}' where the text prefix has '_'.
                List<MessageProperty> attachmentList = msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT}")).ToList();
                attachmentList.AddRange(msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT_TEXT}")));
                if (attachmentList.Count > 0)
                {
                    // A non-empty {PACK_NAME} switches on zip mode: all attachments go into one
                    // archive, which is uploaded under that name.
                    string packName = "";
                    MessageProperty optionProperty = msg.FindProperty("{PACK_NAME}");
                    if (optionProperty != null)
                        packName = optionProperty.Value;

                    // разбираем свойство для подписи вложений
                    string[] signFileNames = null;
                    // {SIGN_NAME} lists '|'-separated file names. Each attachment with one of
                    // these names gets a detached signature file, added as an extra attachment.
                    optionProperty = msg.FindProperty("{SIGN_NAME}");
                    if (optionProperty != null)
                        signFileNames = optionProperty.Value.Split('|');

                    /* разбираем свойство для расстановки хэша и MIME */
                    List<PlaceAttachType> placeAttachType = new List<PlaceAttachType>();
                    Dictionary<string, int> placeAttach_fileNames = new Dictionary<string, int>();
                    Dictionary<string, int> placeAttach_contentIds = new Dictionary<string, int>();
                    // {PLACE_ATTACH_ATT_TO_XML} holds '|'-separated entries of at least three
                    // '\'-separated fields, of which up to six are used. Field 0 names the XML
                    // attachment to rewrite, field 1 names the attachment whose hash and MIME type
                    // are computed, and all fields go to PlaceAttachType. Entries with fewer than
                    // three fields are ignored. A repeated field 0 or field 1 value makes
                    // Dictionary.Add throw, and the whole send fails with ERROR.
                    optionProperty = msg.FindProperty("{PLACE_ATTACH_ATT_TO_XML}");
                    if (optionProperty != null)
                    {
                        string[] places = optionProperty.Value.Split('|');
                        foreach (string place in places)
                        {
                            string[] items = place.Split('\\');
                            if (items.Length > 2)
                            {
                                // если указано имя файла
                                placeAttach_fileNames.Add(items[0], placeAttachType.Count);

                                // если указано имя тэга с content-id
                                placeAttach_contentIds.Add(items[1], placeAttachType.Count);

                                placeAttachType.Add(new PlaceAttachType(items[0], items[1], items[2], items.Length > 3 ? items[3] : null, items.Length > 4 ? items[4] : null, items.Length > 5 ? items[5] : null));
                            }
                        }
                    }

                    // Формируем упакованное в zip архив сообщение
                    ZipFile zipFile = null;
                    // Entry names are stored as UTF-8 only where needed (AsNecessary), and
                    // BestSpeed compression is used.
                    if (!String.IsNullOrEmpty(packName))
                        zipFile = new Ionic.Zip.ZipFile
                        {
                            AlternateEncoding = System.Text.Encoding.UTF8,
                            ProvisionalAlternateEncoding = System.Text.Encoding.GetEncoding(866),
                            AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary,
                            CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed
                        };

                    // The bound is re-read on each pass, so signature files appended inside the
                    // loop are processed too, and the last-item test below counts them.
                    for (int i = 0; i < attachmentList.Count; i++)
                    {
                        string shareLogin, sharePassword;
                        MessageProperty attachmentProperty = attachmentList[i];
                        System.Net.NetworkCredential credentials = null;
                        string filePath = attachmentProperty.Value;
                        string fileName = null;
                        byte[] fileData = null;

                        // A UNC path is handled here only for {REF_ATTACHMENT}. The optional
                        // Share.Login and Share.Password message properties become credentials for
                        // the upload. The file is read into memory only in zip mode; otherwise
                        // fileData stays null and the path is passed to the upload.
                        if (filePath.StartsWith(@"\\") && !attachmentProperty.Name.StartsWith("{REF_ATTACHMENT_TEXT}"))
                        {
                            // Share папка с SMEV прокси-сервиса
                            MessageProperty loginProperty = msg.FindProperty("Share.Login"); shareLogin = loginProperty == null ? "" : loginProperty.Value;
                            MessageProperty passwordProperty = msg.FindProperty("Share.Password"); sharePassword = passwordProperty == null ? "" : passwordProperty.Value;
                            if (!String.IsNullOrWhiteSpace(shareLogin))
                                credentials = new System.Net.NetworkCredential(shareLogin, sharePassword);

                            // грузим на фтп только если есть зип
                            if (zipFile != null)
                                fileData = File.ReadAllBytes(filePath);
                            // The text after the prefix and its separator becomes the file name:
                            // {REF_ATTACHMENT}_a.pdf gives a.pdf, because the prefix has 16
                            // characters and the name starts at index 17.
                            if (attachmentProperty.Name.Length > 16)
                                fileName = attachmentProperty.Name.Substring(17);
                        }
                        else if (filePath.StartsWith("http") && !attachmentProperty.Name.StartsWith("{REF_ATTACHMENT_TEXT}"))
                        {
                            // Части вложения в ссылке находятся разделены символом '|'. Например,
                            //   http://192.168.56.1:8011/MessageFileService.aspx?filename=Макет_СМС_1564238.doc|TestUser|TestPassword
                            // Поэтому разбиваем и выбираем только ссылку для отправки файла.
                            string[] urlParts = filePath.Split('|');
                            string fileLink = urlParts[0];
                            if (attachmentProperty.Name.Length > 16)
                                fileName = attachmentProperty.Name.Substring(17);

                            // пытаемся извлечь кредитальные данные из ссылки
                            System.Net.NetworkCredential downloadCredentials = null;
                            // The second and third '|' parts, when present, are the download user
                            // and password; a missing password becomes an empty string.
                            if (urlParts.Length > 1)
                                downloadCredentials = new System.Net.NetworkCredential(urlParts[1], urlParts.Length > 2 ? urlParts[2] : "");

                            // скачываем данные по ссылке из услуги
                            NameValueCollection downloadHeaders;
                            // The download uses the channel's web adapter, not the webAdapter
                            // field.
                            fileData = Channel.GetWebAdapter().DownloadBin(fileLink, null, null, out downloadHeaders, downloadCredentials);

                            // если не отправляем  в зип, то сохраняем данные под новым именем отдельно
                            if (zipFile == null )
                            {
                                // Outside zip mode the downloaded bytes go to a random TempDir
                                // file. That file replaces filePath and is deleted after the send.
                                File.WriteAllBytes(filePath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName()), fileData);
                                tempFiles.Add(filePath);
                            }
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT_TEXT}"))
                        {
                            // For {REF_ATTACHMENT_TEXT} the property value itself is the file
                            // content, encoded as UTF-8. The name starts at index 22, after the
                            // 21-character prefix and a separator. The temp file is written only
                            // outside zip mode, but filePath switches to it either way, so an
                            // entry without a name is named after the random temp file.
                            if (attachmentProperty.Name.Length > 21)
                                fileName = attachmentProperty.Name.Substring(22);
                            string textFilePath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            tempFiles.Add(textFilePath);
                            fileData = System.Text.Encoding.UTF8.GetBytes(filePath);
                            if (zipFile == null )
                                File.WriteAllBytes(textFilePath, fileData);
                            filePath = textFilePath;
                        }
                        else if (attachmentProperty.Name.StartsWith("{REF_ATTACHMENT}") && attachmentProperty.Name.Length > 16)
                        {
                            // Any other {REF_ATTACHMENT} value is a local path used as it is; only
                            // the name is taken from the property.
                            fileName = attachmentProperty.Name.Substring(17);
                        }

                        // Without a name suffix the file name comes from the path: C:\in\a.pdf
                        // gives a.pdf.
                        fileName = fileName ?? Path.GetFileName(filePath);

                        // подписываем файлы
                        if (signFileNames != null && signFileNames.Contains(fileName))
                        {
                            // временный файл на диске под подпись
                            string tmpSignFilePath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            // The signature goes to its own temp file and is queued as a new
                            // {REF_ATTACHMENT}_<name>.sig attachment, which this loop later
                            // uploads or zips like any other. With local signing, SignData returns
                            // Base64 text.
                            tempFiles.Add(tmpSignFilePath);
                            if (fileData == null)
                                fileData = File.ReadAllBytes(filePath);
                            File.WriteAllBytes(tmpSignFilePath, SignData(fileData));

                            // Добавляем файл подписи в список вложений.
                            attachmentList.Add(new MessageProperty { Name = string.Format("{{REF_ATTACHMENT}}_{0}", fileName + ".sig"), Value = tmpSignFilePath });
                        }

                        // If this file is the hash source of a placement entry, its hash and its
                        // MIME type are stored on that entry. The hash is the GetHash bytes read
                        // as UTF-8 text, and the MIME type comes from the file name. Both are
                        // written into the target XML when that file is processed.
                        if (placeAttach_contentIds.ContainsKey(fileName))
                        {
                            /* расстановка хэша и MIME */
                            PlaceAttachType placeAttach = placeAttachType[placeAttach_contentIds[fileName]];
                            if (!String.IsNullOrEmpty(placeAttach.PlaceHashTag))
                            {
                                if (fileData == null)
                                    fileData = File.ReadAllBytes(filePath);
                                placeAttach.Hash = System.Text.Encoding.UTF8.GetString(GetHash(fileData));
                            }
                            if (!String.IsNullOrEmpty(placeAttach.PlaceMimeTag))
                                placeAttach.Mime = MimeTypes.GetMimeType(fileName);
                        }

                        // If this file is the XML target, it is parsed, the first empty hash and
                        // MIME nodes are filled from the entry, and the rewritten bytes replace
                        // fileData, which the zip entry or the upload call receives. A source that
                        // comes later in the list has not yet set those values at this point.
                        if (placeAttach_fileNames.ContainsKey(fileName))
                        {
                            // расстановка хэша и MIME в xml
                            XmlDocument doc = new XmlDocument();
                            PlaceAttachType placeAttach = placeAttachType[placeAttach_fileNames[fileName]];
                            if (fileData == null)
                                fileData = File.ReadAllBytes(filePath);
                            using (MemoryStream ms = new MemoryStream(fileData))
                            {
                                using (var output = new MemoryStream())
                                {
                                    doc.Load(ms);
                                    placeAttach.ReplaceFirstEmptyNodeWithHash(doc);
                                    placeAttach.ReplaceFirstEmptyNodeWithMime(doc);

                                    doc.Save(output);
                                    fileData = output.ToArray();
                                }
                            }
                        }

                        // In zip mode each item only becomes an archive entry here; nothing is
                        // uploaded until the last item.
                        if (zipFile != null)
                        {
                            if (fileData == null)
                                fileData = File.ReadAllBytes(filePath);
                            zipFile.AddEntry(fileName, fileData);
                        }

                        // только при последнем цикле или когда зип не применялся
                        if (zipFile == null || i == attachmentList.Count - 1)
                        {
                            // если нужно, сохраняем  сформированный архив файлов
                            if (zipFile != null && i == attachmentList.Count - 1)
                            {
                                // Without a pack each attachment is uploaded and gets its own
                                // header. With a pack nothing is uploaded until the last item;
                                // then the archive is saved to TempDir under a random name and
                                // uploaded once under the pack name, giving a single header.
                                // fileData is cleared and filePath set to the archive, and the
                                // credentials passed are those of the last item.
                                fileData = null;
                                zipFile.Save(filePath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName()));
                                tempFiles.Add(filePath);
                                fileName = packName;
                            }

                            // грузим на ГОП 
                            FtpUploadResult uploadResult = uploadFtpAdapter.UploadFile(filePath, credentials, reliable, fileName, fileData);

                            // формируем запись для передачи в заголовках
                            RefAttachmentHeader refHeader = new RefAttachmentHeader
                            {
                                FileUuid = uploadResult.FtpDir,
                                FileHash = System.Text.Encoding.UTF8.GetString(uploadResult.FileHash),
                                FileMime = MimeTypes.GetMimeType(uploadResult.FtpFilePath),
                                FileSign = System.Text.Encoding.UTF8.GetString( SignData( uploadResult.FileHash))
                            };

                            // Each upload adds one header, in upload order. The header takes the
                            // FTP directory as its file id, the returned hash read as text, a MIME
                            // type taken from the FTP path, and a signature of the hash bytes.
                            lock (refHeaders)
                            {
                                refHeaders.Add(refHeader);
                            }
                        }
                    }
                }

                // Проверка на уникальность Uid по базе
                while (true)
                {
                    // Добавлен механизм блокировок, так как в Гуиде3 появляется дубликат по Uid.
                    lock (SemaphorGenUuid)
                    {
                        // A time-based GUID is drawn under a static lock with a 1 ms pause, so
                        // draws across all instances are serialised and at least a millisecond
                        // apart. The loop repeats until no stored outgoing SendResponseRequest on
                        // this channel already uses the value as its subject.
                        messageUuid = GuidGenerator.GenerateTimeBasedGuid().ToString();
                        System.Threading.Thread.Sleep(1);
                    }

                    using (IDataQuery dataQuery = Channel.MessageDataAdapter.OpenQuery(reliable))
                    {
                        if (DataQuery_SendResponseRequest(dataQuery, messageUuid).RowCount() == 0)
                            break;
                    }
                }

                String sender = "";
                // {TO} becomes the sender argument of the template; without it an empty string is
                // passed.
                MessageProperty toProperty = msg.FindProperty("{TO}");
                if (toProperty != null)
                    sender = toProperty.Value;

                // Blank primary content throws, so the send ends with ERROR; the content object is
                // disposed either way.
                MessageContentInfo contentInfo = msg.GetContent("{MESSAGE_PRIMARY_CONTENT}");
                MessageContent content = Channel.GetMessageContent(contentInfo.LINK, reliable);
                string textValue;
                try
                {
                    textValue = content.Value.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(textValue))
                        throw new MessageContentException(string.Format("Пустой контент {0} сообщения {1}.", content, msg));
                }
                finally
                {
                    content.Dispose();
                }

                // {PERSONAL_SIGNATURE} is optional; when it is absent, null goes to the template.
                contentInfo = msg.FindContent("{PERSONAL_SIGNATURE}");
                string personalSignature = null;
                if (contentInfo != null)
                {
                    content = Channel.GetMessageContent(contentInfo.LINK, reliable);
                    try
                    {
                        personalSignature = content.Value.ReadToEnd();
                    }
                    finally
                    {
                        content.Dispose();
                    }
                }

                // The envelope carries the unique id, the sender, the primary text, the optional
                // personal signature and the collected attachment headers. It is signed before it
                // is stored and sent.
                string soapMessage = templates.SendResponseRequest(
                    messageUuid,
                    sender,
                    textValue,
                    personalSignature,
                    refHeaders /* ref-заголовки */
                );
                soapMessage = SignSoapMessage(soapMessage);

                // Удаляем из сообщения request.xml.
                contentInfo = msg.FindContent("request.xml");
                if (contentInfo != null)
                    Channel.DeleteMessageContent(contentInfo.LINK, reliable);

                // Создаем содержимое сообщения, соответствующее входящему запросу.
                content = new MessageContent(msg.LINK);
                try
                {
                    content.Name = "request.xml";
                    content.Type = "text/xml";
                    content.Length = soapMessage.Length;
                    content.Comment = "Отправляемое SOAP сообщение.";
                    content.Value = new StringReader(soapMessage);
                    Channel.SaveMessageContent(content, reliable);
                }
                finally
                {
                    content.Dispose();
                }

                // The message is reread to pick up the content change. It is then renamed
                // SendResponseRequest, given the id as its subject and saved as RECEIVING before
                // the HTTP call; this stored subject is what the uniqueness query above checks.
                Channel.RereadMessage(msg, reliable);

                msg.Name = "SendResponseRequest";
                msg.Subject = messageUuid;
                msg.SetStatus(MessageStatus.RECEIVING.ToString());
                Channel.SaveMessage(msg, reliable);

                LogTrace("Отправляемый запрос:" + Environment.NewLine + soapMessage);
                // The shared addHeaders go with the request, and the response headers are kept for
                // the response message.
                responseText = smev3Adapter.SendMessage(soapMessage, this.addHeaders, reliable, out responseHeaders);
                LogTrace("Полученный ответ на запрос:" + Environment.NewLine + responseText);

                // Удаляем содержимое сообщения.
                contentInfo = msg.FindContent("{MESSAGE_PRIMARY_CONTENT}");
                // After sending, the primary content and the personal signature are deleted.
                // Failures in these deletions are only logged and do not change the outcome.
                if (contentInfo != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(contentInfo.LINK, reliable);
                        Channel.RereadMessage(msg, reliable);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                contentInfo = msg.FindContent("{PERSONAL_SIGNATURE}");
                if (contentInfo != null)
                {
                    try
                    {
                        Channel.DeleteMessageContent(ci.LINK, reliable);
                        Channel.RereadMessage(msg, reliable);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }

                SoapEnvelope envelope;
                // A response that parses as a SOAP envelope containing a Fault aborts with an
                // error. A response that is not a SOAP envelope is accepted as it is.
                if (TryLoadSoapEnvelope(responseText, out envelope))
                {
                    if (envelope.Fault != null)
                        throw new InvalidOperationException(String.Format("При чтении ответного сообщения получена ошибка Fault: {0}", envelope.Fault.Message));
                }

                // Asynchronous messages end as DELIVERED and synchronous ones as COMPLETED.
                if (msg.Async)
                    msg.SetStatus(MessageStatus.DELIVERED.ToString());
                else
                    msg.SetStatus(MessageStatus.COMPLETED.ToString());
            }
            catch (Exception ex)
            {
                // Any failure above records ERROR with the exception text and rethrows; the
                // finally block still saves that status.
                msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                throw;
            }
            finally
            {
                // Temp files are removed whether or not the send succeeded, and delete errors are
                // ignored. The request message is then saved in its final state.
                tempFiles.ForEach(f => { try { File.Delete(f); } catch { } });
                Channel.SaveMessage(msg, reliable);
            }

            // The response message is built only after a successful send. Failures from here on do
            // not rethrow: they set a channel error and return null.
            Message resp = new Message();
            try
            {
                PrepareResponseMessage(resp, reliable);
                // The response is addressed back to the sender of the request.
                resp.To = msg.From;
                resp.Name = "SendResponseResponse";

                /// NOTE: НЕ позволяем сообщению выпасть в Undefined
                resp.Subject = messageUuid;
                // The response is saved once before the HttpHeader.<name> properties are created
                // against resp.LINK, and saved again after they are added.
                Channel.SaveMessage(resp, reliable);

                // сохраняем заголовки ответа в новом сообщении 
                foreach(string key in responseHeaders.AllKeys) 
                {
                    MessageProperty prop = new MessageProperty(resp.LINK);
                    prop.Name = "HttpHeader." + key;
                    prop.Value = responseHeaders[key];
                    resp.AddNewProperty(prop);
                }
                Channel.SaveMessage(resp, reliable);

                try
                {
                    // A validation failure marks the response ERROR but does not stop correlation
                    // or content storage.
                    MessageValidator.CheckResponseMessage(Channel.GetInfo(), resp);
                }
                catch (Exception ex)
                {
                    resp.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                }

                // Both messages are saved after CorrelateMessages has linked them.
                CorrelateMessages(msg, resp);
                Channel.SaveMessage(msg, reliable);
                Channel.SaveMessage(resp, reliable);

                // Добавляем к сообщению ответа содержимое с сообщением seoap.
                MessageContent content = new MessageContent(resp.LINK);
                // The raw response text is attached as response.xml. A freshly loaded copy is
                // returned by link, because resp itself is disposed in the finally block.
                try
                {
                    content.Name = "response.xml";
                    content.Type = "text/xml";
                    content.Length = responseText.Length;
                    content.Comment = "Полученное SOAP сообщение.";
                    content.Value = new StringReader(responseText);
                    Channel.SaveMessageContent(content, reliable);
                }
                finally
                {
                    content.Dispose();
                }

                return Channel.GetMessage(resp.LINK, reliable);
            }
            catch (Exception ex)
            {
                Channel.SetError((ex.Wrap()));
                LogError(ex);
                return null;
            }
            finally
            {
                resp.Dispose();
            }
        }

        public void StartRequestSmevMessages(TimeSpan scanInterval, ReliableToken token)
        {
            // The start is double-checked. The unlocked test skips the lock when the timers are
            // already running, and the locked test stops two callers from both subscribing to the
            // token and starting the timers. All timers get the same interval, which is also
            // stored for the return from fast polling.
            if (started)
                return;

            lock (this)
            {
                if (started)
                    return;

                started = true;

                // Запускаем таймер отправки сообщений в Смев.
                this.cancelToken = token;
                // Cancelling the token stops all timers through OnCancel.
                this.cancelToken.Cancelled += delegate(object s, EventArgs e)
                {
                    OnCancel();
                };

                foreach (ValueTimer timer in requestTimers)
                {
                    timer.Interval = requestTimerInterval = scanInterval.TotalMilliseconds;
                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Stops every timer and clears started. A handler that is already running still finishes,
        /// but its finally block sees started as false and does not restart its timer.
        /// </summary>
        private void OnCancel()
        {
            // Отменяем вызов таймеров.
            foreach (ValueTimer timer in requestTimers)
            {
                timer.Stop();
            }
            started = false;
        }

        /// <summary>
        /// Обработчик таймера сканирования очереди исходящих сообщений Смев.
        /// </summary>
        private void requestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Признак успешного завершения операции.
            bool returnMessage = false;

            // These two values let the catch block send a negative acknowledgement only for a
            // message that was received but not yet acknowledged.
            string requestMessageUuid = null;
            bool requestAccepted = false;

            // The sender is the ValueTimer that fired; its selector group goes into the
            // GetRequest.
            ValueTimer timer = (ValueTimer)sender;
            try
            {
                string requestDate = DateTime.Now.ToString("o");  // кол-во символов меняется в зависимости от часового пояса: "2014-02-14T18:00:00.759+07:00", "2014-02-14T11:00:00.759Z"

                // Отправляем запрос GetRequest на факт наличия заявлений, направленных пользователями через ЕПГУ.
                String requestText = templates.GetRequestRequest(requestDate, timer.Selector, Channel.Settings.NodeId);
                requestText = SignSoapMessage(requestText);
                LogTrace("Отправляемый запрос:" + Environment.NewLine + requestText);

                // The GetRequest goes out signed, as UTF-8 bytes, with the shared extra headers
                // plus the adapter's SOAPAction.
                byte[] requestData = System.Text.Encoding.UTF8.GetBytes(requestText);
                NameValueCollection requestHeaders = new NameValueCollection(this.addHeaders)
                    {
                        { "SOAPAction", smev3Adapter.GetAction }
                    };
                NameValueCollection responseHeaders;
                byte[] responseData = smev3Adapter.SendBinMessage(requestData, requestHeaders, cancelToken, out responseHeaders);
                string responseText = System.Text.Encoding.UTF8.GetString(responseData);
                LogTrace("Полученный ответ на запрос:" + Environment.NewLine + responseText);

                if (String.IsNullOrWhiteSpace(responseText))
                    throw new InvalidOperationException("Полученный ответ на отправленный запрос пустой.");
                // Without a message id nothing is waiting: the run ends, and the timer restarts at
                // the normal interval.
                requestMessageUuid = templates.FindMessageID(responseText);
                if (String.IsNullOrWhiteSpace(requestMessageUuid))
                    return;
                // From here on, the timer is rescheduled after 1 ms even if later steps fail.
                returnMessage = true;

                Message storedMessage;
                #region DataQuery_GetRequestResponse

                // поиск сообщения GetRequestResponse с указанным Subject, которое ранее уже было получено от СМЭВ
                IDataQuery dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken);
                try
                {
                    // Looks for a GetRequestResponse already stored on this channel with the same
                    // id. More than one match makes SingleOrDefault throw, and the error is
                    // rethrown with the id.
                    var query = DataQuery_GetRequestResponse(dataQuery, requestMessageUuid);
                    storedMessage = query.SingleOrDefault().ToObj();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(String.Format("Ошибка поиска ранее принятого сообщения Name:\"GetRequestResponse\", Subject:\"{0}\".", requestMessageUuid), ex);
                }
                finally
                {
                    dataQuery.Dispose();
                }
                #endregion

                int? respondIdMessageLink = null;
                // For a new id, the request is stored as a channel message and acknowledged. If a
                // stored copy has ERROR status, the request is stored and processed again, then
                // acknowledged. A COMPLETED, DELIVERED or DELETED copy is only acknowledged. Any
                // other status gets no acknowledgement in this run.
                if (storedMessage == null)
                {
                    // если не нашли, то ответ от СМЭВ о принятии принятии сообщения ранее полученного от СМЭВ - response <Ack>
                    respondIdMessageLink = SendMessageToChannel(requestMessageUuid, responseData, responseText, responseHeaders);
                    SmevAck(true, requestMessageUuid);
                    requestAccepted = true;
                }
                else
                {
                    // проверяем статус и возможно отправляем повторно, по статусу пробуем определить приняли ли повтор msg или нет
                    if (storedMessage.Status.IsError)
                    {
                        respondIdMessageLink = SendMessageToChannel(requestMessageUuid, responseData, responseText, responseHeaders);
                        SmevAck(true, requestMessageUuid);
                        requestAccepted = true;
                    }
                    else if (storedMessage.Status.IsCompleted || storedMessage.Status.IsDelivered || storedMessage.Status.IsDeleted)
                    {
                        SmevAck(true, requestMessageUuid);
                        requestAccepted = true;
                    }
                }

                // A null link fails this comparison. Otherwise the message returned by
                // Channel.SendMessage is looked up, passed straight to SendMessageToSmev with the
                // scan token, and then disposed.
                if (respondIdMessageLink > 0)
                {
                    Message respondMessage = Channel.FindMessage(respondIdMessageLink.Value);
                    if (respondMessage != null)
                    {
                        SendMessageToSmev(respondMessage, cancelToken);
                        respondMessage.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // A negative acknowledgement is sent only when an id was read and no positive one
                // was sent. SmevAck never throws, so the error is still recorded afterwards.
                if (!String.IsNullOrEmpty(requestMessageUuid) && !requestAccepted)
                    SmevAck(false, requestMessageUuid);

                InvalidOperationException invalidEx = new InvalidOperationException("Возникла ошибка в цикле обработки очереди сообщений СМЭВ.", ex);
                Channel.SetError(invalidEx.Wrap());
                LogTrace(invalidEx.ToString());
            }
            finally
            {
                // The timer restarts only while started is true: 1 ms after a received message,
                // otherwise after the stored scan interval.
                if (started)
                {
                    /* NOTE: Если от СМЭВ получено сообщение, 
                     * то уменьшаем время ожидания 
                     * для последующего наиболее быстрого разбора очереди сообщений.
                     */
                    if (returnMessage)
                    {
                        timer.Interval = 1; //NOTE: Интервал 1 мсек. 
                    }
                    else
                        timer.Interval = requestTimerInterval;    // вернули


                    timer.Start();
                }
            }
        }

        /// <summary>
        /// Parses the text as a SOAP envelope. Blank or unparseable text returns false with soap
        /// set to null instead of throwing.
        /// </summary>
        private bool TryLoadSoapEnvelope(string xml, out SoapEnvelope soap)
        {
            soap = null;
            if (String.IsNullOrWhiteSpace(xml))
                return false;

            using (StringReader reader = new StringReader(xml))
            {
                SoapEnvelope newSoap = new SoapEnvelope();
                try
                {
                    newSoap.Load(reader);
                    soap = newSoap;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Подпись сообщения. 
        /// </summary>
        private string SignSoapMessage(string soapMessage)
        {
            // With the crypto service enabled, the remote service signs with the configured
            // certificate number and the local path is skipped. Its errors are rethrown as one
            // InvalidOperationException carrying all inner messages, and the client is closed only
            // if it is still open.
            if (Channel.Settings.CryptoServiceEnabled)
            {
                // подписываем сообщение с помощью сервиса криптографии
                WcfCryptoServiceClient wCryptoService = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                wCryptoService.Open();
                try
                {
                    return wCryptoService.SignSmevMessage(Channel.Settings.CertNumber, soapMessage, false, "WINCRYPTO", "СМЭВ3");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Ошибка подписи сообщения: {0}", ex.AllMessages()));
                }
                finally
                {
                    if (wCryptoService.State == System.ServiceModel.CommunicationState.Opened)
                        wCryptoService.Close();
                }
            }

            // Locally, the certificate from GetCertificate is wrapped with the actor URI and the
            // envelope is signed as an XmlDocument; the signed InnerXml is returned.
            X509Certificate2 signCertificate = GetCertificate();

            SmevCertificate smevSignerCertificate = new SmevCertificate
            {
                Autor = "http://smev.gosuslugi.ru/actors/smev",
                Certificate = signCertificate
            };

            // Загружаем сформированный документ.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapMessage);

            // Добавляем к сообщению ЭП.
            SoapHeaderUtils.SignXmlSoapSmev3(doc, smevSignerCertificate, true, "");

            return doc.InnerXml;
        }

        /// <summary>
        /// Создает подпись 
        /// </summary>
        /// <param name="data">Данные для подписи</param>
        /// <returns>MSG</returns>
        private byte[] SignData(byte[] data)
        {
            // если указана настройка, то используем сервис криптографии
            if (Channel.Settings.CryptoServiceEnabled)
            {
                // подписываем сообщение с помощью сервиса криптографии
                WcfCryptoServiceClient wCryptoService = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                // Remote signing returns the service's result unchanged; the local path below
                // returns Base64 text instead.
                wCryptoService.Open();
                try
                {
                    return wCryptoService.SignMessage(Channel.Settings.CertNumber, data, false);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Ошибка подписи сообщения: {0}", ex.AllMessages()));
                }
                finally
                {
                    if (wCryptoService.State == System.ServiceModel.CommunicationState.Opened)
                        wCryptoService.Close();
                }
            }

            // получаем сертификат 
            X509Certificate2 signCertificate = GetCertificate();

            WinCryptoArgs signArgs = new WinCryptoArgs
            {
                Certificate = signCertificate,
                StoreLocation = StoreLocation.LocalMachine
            };
            WinCryptoSignerData signer = new WinCryptoSignerData(signArgs);

            using (var inStream = new MemoryStream(data))
            {
                using (var dataStream = new MemoryStream())
                {
                    using (var base64MemoryStream = new System.IO.MemoryStream())
                    {
                        using (var base64Stream = new System.Security.Cryptography.CryptoStream(base64MemoryStream, new System.Security.Cryptography.ToBase64Transform(), System.Security.Cryptography.CryptoStreamMode.Write))
                        {
                            // The signer writes raw signature bytes to dataStream, which is
                            // rewound and copied through ToBase64Transform. FlushFinalBlock emits
                            // the last padded block, so the result is Base64 text as bytes: 3
                            // signature bytes become 4 characters.
                            signer.Sign(inStream, dataStream);

                            dataStream.Position = 0;
                            dataStream.CopyTo(base64Stream);
                            base64Stream.FlushFinalBlock();

                            return base64MemoryStream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Вычисление хэша для данных
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>хэш</returns>
        public byte[] GetHash(byte[] data)
        {
            // если указана настройка, то используем сервис криптографии
            if (Channel.Settings.CryptoServiceEnabled)
            {
                // вычисляем хэш с помощью сервиса криптографии
                WcfCryptoServiceClient wCryptoService = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                wCryptoService.Open();
                try
                {
                    return wCryptoService.GetHash(Channel.Settings.CertNumber, data, false);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format("Ошибка подписи сообщения: {0}", ex.AllMessages()));
                }
                finally
                {
                    if (wCryptoService.State == System.ServiceModel.CommunicationState.Opened)
                        wCryptoService.Close();
                }
            }

            // получаем сертификат 
            X509Certificate2 signCertificate = GetCertificate();

            // Locally, the signer's Hash output is returned as raw bytes, not Base64-encoded as in
            // SignData.
            WinCryptoArgs signArgs = new WinCryptoArgs
                {
                    Certificate = signCertificate,
                    StoreLocation = StoreLocation.LocalMachine
                };
            WinCryptoSignerData signer = new WinCryptoSignerData(signArgs);

            using (var inStream = new MemoryStream(data))
            {
                using (var outStream = new MemoryStream())
                {
                    signer.Hash(inStream, outStream);
                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Получение сертификата
        /// </summary>
        /// <returns>X509 сертификат</returns>
        private X509Certificate2 GetCertificate()
        {
            // The serial number comes from the channel settings; a blank one throws a
            // SettingsException that names the setting key.
            string certSerialNumber = Channel.Settings.CertNumber;
            if (string.IsNullOrWhiteSpace(certSerialNumber))
                throw new SettingsException("В настройках канала не указан серийный номер сертификата ЭЦП.", "SMEV3PROD.CERT_NUMBER");

            // Searches LocalMachine\My by serial number with validOnly false, so expired or
            // untrusted certificates also match. The store is closed before the result is checked,
            // and the first match is used.
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, certSerialNumber, false);
            store.Close();
            if (certCollection.Count == 0)
                throw new InvalidOperationException(string.Format("Сертификат цифровой подписи СМЭВ [{0}] в хранилище {1}/{2} не найден.", certSerialNumber, StoreName.My, StoreLocation.LocalMachine));

            return certCollection[0];
        }

        /// <summary>
        /// Поиск ответного сообщения GetRequestResponse.
        /// </summary>
        private IQueryOver<Allabex.RemoteMessaging.DAO.Message> DataQuery_GetRequestResponse(IDataQuery dataQuery, String messageId)
        {
            // Matches outgoing GetRequestResponse messages on this channel by subject;
            // requestTimer_Elapsed uses it to spot an id it has already stored.
            return dataQuery.Open<Allabex.RemoteMessaging.DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "GetRequestResponse")
                .And(m => m.Subject == messageId);
        }

        /// <summary>
        /// Поиск запроса SendResponseRequest.
        /// </summary>
        private IQueryOver<Allabex.RemoteMessaging.DAO.Message> DataQuery_SendResponseRequest(IDataQuery dataQuery, String messageId)
        {
            // Matches outgoing SendResponseRequest messages on this channel by subject;
            // SendMessageToSmev uses it to reject an id that is already taken.
            return dataQuery.Open<Allabex.RemoteMessaging.DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "SendResponseRequest")
                .And(m => m.Subject == messageId);
        }

        /// <summary>
        /// Отправка сообщения в канал по данным ответного Http-сообщения.
        /// </summary>
        private int? SendMessageToChannel(string messageId, byte[] responseData, string responseText, NameValueCollection responseHeaders)
        {
            // Creates the GetRequestResponse message, with the id as its subject and addressed to
            // the configured producer. It is saved before anything else, so each later failure can
            // be recorded on it as ERROR.
            Message msg = new Message();
            Channel.PrepareSendMessage(msg, cancelToken);
            msg.Name = "GetRequestResponse";
            msg.Subject = messageId;
            msg.To = Channel.Settings.Producer;
            Channel.SaveMessage(msg, cancelToken);

            LogTrace(String.Format("Сохранено ответное сообщение GetRequestResponse {0}", msg));

            // сохраняем заголовки в новом сообщении 
            foreach (string key in responseHeaders.AllKeys)
            {
                // Each response header becomes an HttpHeader.<name> property: Content-Type becomes
                // HttpHeader.Content-Type.
                MessageProperty prop = new MessageProperty(msg.LINK);
                prop.Name = "HttpHeader." + key;
                prop.Value = responseHeaders[key];
                msg.AddNewProperty(prop);
            }
            Channel.SaveMessage(msg, cancelToken);

            LogTrace(String.Format("Сохранены свойства в кол-ве {0} сообщения {1}", msg.Properties.Length, msg));

            // NOTE: load/парсинг входящего сообщения с MimeKit, MtomSoapEnvelop
            MimeEntity mimeEntity;
            using (var stream = new MemoryStream(responseData))
            {
                // MimeKit parses the body using the response's Content-Type header. A Multipart
                // results for MTOM replies and a non-multipart entity otherwise. A parse error
                // marks the message ERROR and propagates.
                try
                {
                    // NOTE: DLL класс из MimeKitLite
                    mimeEntity = MimeEntity.Load(ContentType.Parse(responseHeaders["Content-Type"]), stream);
                }
                catch (Exception ex)
                {
                    msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw;
                }
            }

            // NOTE: DLL класс
            MtomSoapEnvelop mtomSoapEnvelop = null;

            // Если формат ответа оказался не MIME-multipart, значит СМЭВ вернул SOAP, который НЕ содержит вложений и МТОМ конструкций.
            if (mimeEntity is Multipart)
            {
                // Проверка количества элементов MTOM.
                if (((Multipart)mimeEntity).Count == 0)
                {
                    // An MTOM reply with no parts is rejected, and the message stores ERROR
                    // together with the response text.
                    InvalidOperationException emptyEx = new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseText);
                    msg.SetStatus(MessageStatus.ERROR.ToString(), emptyEx.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw emptyEx;
                }
            }

            // Сохранение контента для основного сообщения, который содержит SOAP-тело.
            MessageContent content = new MessageContent(msg.LINK);
            try
            {
                string value;
                try
                {
                    // For MTOM the first part is the SOAP body: its decoded stream is read as
                    // UTF-8, its content id becomes the content name, and all its headers go into
                    // the comment. Otherwise the whole response text is stored as response.xml.
                    if (mimeEntity is Multipart)
                    {
                        MimePart mimePart = (MimePart)((Multipart)mimeEntity)[0];
                        using (var sr = new StreamReader(mimePart.ContentObject.Open(), System.Text.Encoding.UTF8))
                            content.Value = new StringReader(value = sr.ReadToEnd());
                        content.Name = mimePart.ContentId;
                        content.Type = mimePart.Headers[HeaderId.ContentType];
                        content.Length = value.Length;
                        content.Comment = "Заголовок." + Environment.NewLine + string.Join(Environment.NewLine, mimePart.Headers);
                    }
                    else
                    {
                        content.Name = "response.xml";
                        content.Type = responseHeaders["Content-Type"];
                        content.Length = responseText.Length;
                        content.Value = new StringReader(value = responseText);
                    }
                }
                catch (Exception ex)
                {
                    msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    throw;
                }

                // A failure to parse the envelope is set as a channel error and logged, but not
                // rethrown. mtomSoapEnvelop then stays null, so attachments keep their raw content
                // ids and no FTP files are fetched.
                try
                {
                    // Разбор полученного ответного сообщения - подготовка к для обработки ссылок-вложений
                    mtomSoapEnvelop = MtomSoapEnvelop.Parse(value, Channel.Settings.Smev3Version);
                    LogTrace(String.Format("Найден SOAP контент {0} сообщения {1}", content, msg));
                }
                catch (Exception ex)
                {
                    InvalidOperationException invalidEx = new InvalidOperationException("Ошибка при разборе SOAP-заголовка MTOM сообщения.", ex);
                    Channel.SetError(invalidEx.Wrap());
                    LogError(invalidEx);
                }

                // The SOAP content is saved and the message reread, so its content list is current
                // before attachment contents are added.
                Channel.SaveMessageContent(content, cancelToken);
                LogTrace(String.Format("Сохранен контент {0} сообщения {1}", content, msg));
                // Перечитываем сообщение после сохранения контентов.
                Channel.RereadMessage(msg, cancelToken);
                LogTrace(String.Format("Перечитали сообщение {0}", msg));
            }
            finally
            {
                content.Dispose();
            }

            LogTrace(String.Format("Количество вложений в MTOM {0}", mtomSoapEnvelop == null ? 0 : mtomSoapEnvelop.Attachments.Count));

            if (mimeEntity is Multipart)
            {
                // Сохранение контентов вложений (просто запись в коду, без обработки).
                for (int i = 1; i < ((Multipart)mimeEntity).Count; i++)
                {
                    // Parts after the first are attachments. Depending on the settings, each goes
                    // to a share folder, to a file under ContentStorageDir, or to the database.
                    MimePart mimePart = (MimePart)((Multipart)mimeEntity)[i];

                    ServiceChannelSettings settings = Channel.Settings;

                    if (settings.UseShare)
                    {
                        try
                        {
                            String shareFolder = settings.SharePath;

                            // A UNC share is opened with the configured login. The decoded part is
                            // written to SharePath\RESPONSE\<subject>\<content id>, which
                            // CombineInside confines to the share folder, and it is recorded as an
                            // AttachmentFile.<content id> property. The message is saved whether
                            // or not this succeeds.
                            if (shareFolder.StartsWith(@"\\"))
                            {
                                string shareLogin = settings.ShareLogin;
                                string sharePassword = settings.SharePassword;
                                System.Net.NetworkCredential credentials = new System.Net.NetworkCredential(shareLogin, sharePassword);
                                FileAdapter.OpenShareConnection(shareFolder, credentials);
                            }

                            string contentId = mimePart.ContentId;
                            string fileName = CombineInside(shareFolder, "RESPONSE", msg.Subject, contentId);
                            using (var decoded = mimePart.ContentObject.Open())
                                FileAdapter.SaveFile(fileName, decoded);

                            MessageProperty p = new MessageProperty(msg.LINK);
                            p.Name = "AttachmentFile." + contentId;
                            p.Value = fileName;

                            msg.AddNewProperty(p);
                        }
                        catch (Exception ex)
                        {
                            msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                            throw;
                        }
                        finally
                        {
                            Channel.SaveMessage(msg, cancelToken);
                        }
                    }
                    else
                    {
                        byte[] buff;
                        string value;
                        try
                        {
                            // Для содержимого Атача используем контроллер, обеспечивающий преобразование из кодировки.
                            using (var outStream = new MemoryStream())
                            {
                                // DecodeTo removes the transfer encoding. Both the raw bytes and
                                // their Base64 text are kept for the storage branches below.
                                mimePart.ContentObject.DecodeTo(outStream);
                                outStream.Position = 0;
                                buff = outStream.ToArray();
                                value = Convert.ToBase64String(buff);
                            }
                        }
                        catch (Exception ex)
                        {
                            msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                            Channel.SaveMessage(msg, cancelToken);
                            throw;
                        }

                        if (settings.ContentStorageType == StorageType.FileSystem)   // сохранение в файловой системе
                        {
                            content = new MessageContent(msg.LINK);
                            try
                            {
                                if (mtomSoapEnvelop != null)
                                {
                                    // находим сведения об аттаче по ContentId
                                    string contentId = mimePart.ContentId;
                                    // A trailing @urn is removed before the envelope's attachment
                                    // list is searched: abc@urn becomes abc. The name becomes
                                    // <id>_<attachment name> when a match is found, and the bare
                                    // id otherwise. More than one entry with the same id makes
                                    // SingleOrDefault throw.
                                    if (contentId.EndsWith("@urn"))
                                        contentId = contentId.Replace("@urn", "");
                                    var attach = mtomSoapEnvelop.Attachments.SingleOrDefault(x => x.ContentId == contentId);
                                    if (attach != null)
                                        content.Name = contentId + "_" + attach.Name;
                                    else
                                        content.Name = contentId;
                                }
                                else
                                {
                                    content.Name = mimePart.ContentId;
                                }

                                // The path is ContentStorageDir\IN\<subject>\<content name>,
                                // checked by CombineInside. The content record keeps the path in
                                // Comment and the byte count in FileSize, with an empty value, and
                                // it is saved before the file is written.
                                string fileName = CombineInside(settings.ContentStorageDir, "IN", msg.Subject, content.Name);
                                content.Type = mimePart.Headers[HeaderId.ContentType];
                                content.Comment = fileName;
                                content.FileSize = buff.Length;
                                content.Length = 0;
                                content.Value = StringReader.Null;
                                Channel.SaveMessageContent(content, cancelToken);

                                // Перечитываем сообщение после сохранения контентов.
                                Channel.RereadMessage(msg, cancelToken);

                                // Сохранение содержимого в файл
                                try
                                {
                                    // A write failure marks the message ERROR and is rethrown with
                                    // the path; the content record saved above is not removed
                                    // here.
                                    FileAdapter.SaveFile(fileName, buff);
                                }
                                catch (Exception ex)
                                {
                                    InvalidOperationException saveEx = new InvalidOperationException(string.Format("Ошибка сохранения контента в файл \"{0}\".", fileName), ex);
                                    msg.SetStatus(MessageStatus.ERROR.ToString(), saveEx.ToString());
                                    Channel.SaveMessage(msg, cancelToken);
                                    throw saveEx;
                                }
                            }
                            finally
                            {
                                content.Dispose();
                            }
                        }
                        else // стандартное сохранение в БД 
                        {
                            content = new MessageContent(msg.LINK);
                            try
                            {
                                if (mtomSoapEnvelop != null)
                                {
                                    // находим сведения об аттаче по ContentId
                                    string contentId = mimePart.ContentId;
                                    if (contentId.EndsWith("@urn"))
                                        contentId = contentId.Replace("@urn", "");
                                    var attach = mtomSoapEnvelop.Attachments.SingleOrDefault(x => x.ContentId == contentId);
                                    // Database storage joins the id and the attachment name with
                                    // ':' instead of '_'.
                                    if (attach != null)
                                        content.Name = contentId + ":" + attach.Name;
                                    else
                                        content.Name = contentId;
                                }
                                else
                                {
                                    content.Name = mimePart.ContentId;
                                }

                                // The type gets a Content-Transfer-Encoding=base64 suffix. Length
                                // is the Base64 text length and FileSize the decoded size: 300
                                // bytes give 400 characters.
                                content.Type = mimePart.Headers[HeaderId.ContentType] + "; Content-Transfer-Encoding=base64";
                                content.Comment = string.Format("Вложение{0}.", i) + Environment.NewLine + string.Join(Environment.NewLine, mimePart.Headers);
                                content.FileSize = buff.Length;
                                content.Length = value.Length;
                                content.Value = new StringReader(value);
                                Channel.SaveMessageContent(content, cancelToken);
                                // Перечитываем сообщение после сохранения контентов.
                                Channel.RereadMessage(msg, cancelToken);
                            }
                            finally
                            {
                                content.Dispose();
                            }
                        }
                    }
                }
            }

            LogTrace(String.Format("Количество вложений на Ftp {0}", mtomSoapEnvelop == null ? 0 : mtomSoapEnvelop.FSAttachments.Count));

            // FTP attachments named in the envelope are downloaded one by one with their own
            // credentials, and SaveContent stores each under its uuid as the directory name. Any
            // failure marks the message ERROR and aborts.
            if (mtomSoapEnvelop != null && mtomSoapEnvelop.FSAttachments.Count > 0)
            {
                foreach (FSAttachment attachment in mtomSoapEnvelop.FSAttachments)
                {
                    LogTrace(String.Format("Загрузка с Ftp файла {0}", attachment.FileName));

                    // Попытка загрузки с ФТП.
                    try
                    {
                        FtpDownloadResult result = downloadFtpAdapter.DownloadFile(attachment.Uuid, attachment.FileName, attachment.UserName, attachment.Password, cancelToken);
                        SaveContent(msg.LINK, msg.Subject, result.FileContent, result.FileContent.Length, attachment.Uuid, attachment.FileName);
                    }
                    catch (Exception ex)
                    {
                        msg.SetStatus(MessageStatus.ERROR.ToString(), ex.ToString());
                        Channel.SaveMessage(msg, cancelToken);
                        throw;
                    }
                }
            }

            // Hands the finished message to the channel and returns the link it gives back;
            // requestTimer_Elapsed passes that link on to SendMessageToSmev.
            return Channel.SendMessage(msg.LINK, cancelToken);
        }

        /// <summary>
        /// Отправка в СМЭВ сообщения-подтверждения.
        /// </summary>
        private void SmevAck(bool accepted, string messageId)
        {
            try
            {
                // Builds and signs a positive or negative Ack for the id and sends it with the
                // shared headers; the reply is only traced.
                String requestText = templates.AckRequest(accepted, messageId);
                requestText = SignSoapMessage(requestText);

                LogTrace("Отправляемый запрос:" + Environment.NewLine + requestText);
                NameValueCollection responseHeaders;
                String responseText = smev3Adapter.SendMessage(requestText, this.addHeaders, cancelToken, out responseHeaders);
                LogTrace("Полученный ответ на запрос:" + Environment.NewLine + responseText);
            }
            catch (Exception ex)
            {
                // Errors are wrapped, set on the channel and traced, but never rethrown, so a
                // failed acknowledgement does not break the caller's flow.
                InvalidOperationException invalidEx = new InvalidOperationException(string.Format("Ошибка при отправке в СМЭВ Ack сообщения (accepted=\"{0}\").", accepted), ex);
                Channel.SetError(invalidEx.Wrap());
                LogTrace(invalidEx.ToString());
            }
        }

        /// <summary>
        /// Сохранения контента
        /// </summary>
        /// <param name="messageLink">Идентификатор сообщения</param>
        /// <param name="messageSubject">тема</param>
        /// <param name="contentData">контент</param>
        /// <param name="contentLength">длинна контента</param>
        /// <param name="dirName">имя временной папки вложения</param>
        /// <param name="fileName">имя файла вложения</param>
        private void SaveContent(int messageLink, string messageSubject, byte[] contentData, int contentLength, string dirName, string fileName)
        {
            // Stores one downloaded file as message content, or unpacks a zip into one content per
            // entry. Each item goes to the database, a file under ContentStorageDir, or the
            // external upload service. It always goes to the database when ContentStorageType is
            // Database or its name matches the ignore mask.
            ServiceChannelSettings settings = Channel.Settings;

            UploadClient upClient = null;
            UriBuilder downloadUri = null; // если не задано хранилище закачки то не будет  обрабатываться ссылка на файл

            // если указан внешний ресурс то создадим ссылку на файл
            if (settings.ContentStorageType == StorageType.UploadService)
            {
                // ContentStorageUrlCreds is login:password split at the first colon only:
                // user:pa:ss logs in as user with password pa:ss. An empty setting skips the
                // login.
                upClient = new UploadClient(settings.ContentStorageUrl);
                upClient.ClientCertificates = new X509CertificateCollection(); // свойствам для certs не назначали значение.

                if (settings.ContentStorageUrlCreds.Length > 0)
                {
                    string[] creds = settings.ContentStorageUrlCreds.Split(new[] { ':' }, 2);
                    upClient.Login(creds[0], creds.Length > 1 ? creds[1] : "");
                }

                // Download links are built from the service base URL plus
                // UploadService.ashx/DownloadFile, with the stored key as the fileLink query
                // value.
                downloadUri = new UriBuilder(new Uri(upClient.Url));
                downloadUri.Path = Path.Combine(downloadUri.Path, "UploadService.ashx/DownloadFile");
            }

            // проверка архива в контенте
            bool archive = false;
            MemoryStream stream = new MemoryStream(contentData);
            try
            {
                // Archives are detected only when unpacking is on and keeping the zip is off;
                // otherwise every file, zip or not, is stored whole.
                if (settings.AttachmentUnpackEnabled && !settings.AttachmentSaveZipEnabled)
                    archive = Ionic.Zip.ZipFile.IsZipFile(stream, false);

                // если ненужно разворачивать то просто записываем  в базу, в папку или во внешнее хранилище
                if (!archive)
                    using (MessageContent content = new MessageContent(messageLink))
                    {
                        // ignoreStorageMask forces database storage. It is true for Database
                        // storage, or when the file name matches any mask pattern.
                        bool ignoreStorageMask = settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(fileName, settings.ContentStorageTypeIgnoreMask); // создаем с данными файла данные type, значение для контента если маска имени порождает храннение в базе

                        string commentLink = "Ссылка на файл";
                        if (settings.ContentStorageType == StorageType.FileSystem && !ignoreStorageMask) // сохранение в файловой системе - создаем контент с ссылкой путь на файл
                        {
                            string filePath = CombineInside(settings.ContentStorageDir, "IN", messageSubject, dirName, fileName);

                            // Сохранение содержимого в файл
                            try
                            {
                                FileAdapter.SaveFile(filePath, contentData);
                            }
                            catch (Exception ex)
                            {
                                throw new InvalidOperationException(string.Format("Ошибка сохранения контента в файл \"{0}\".", filePath), ex);
                            }

                            content.Name = String.Format("{0}.url", fileName);
                            content.Type = "text/plain";
                            content.FileSize = contentLength; // NOTE: для ContentType не надо ставить “base64” и записывать в Length
                            content.Length = 0;
                            content.Value = new StringReader(string.Format("[InternetShortcut]{0}URL=file://{1}", Environment.NewLine, filePath));  // запись данных файла в type и value
                        }
                        else if ((settings.ContentStorageType == StorageType.Database) || ignoreStorageMask) // сохранение в базе данных
                        {
                            content.Name = fileName;
                            content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";

                            // Database storage keeps the Base64 text: a 10-byte file gives 16 in
                            // Length and 10 in FileSize.
                            string value = Convert.ToBase64String(contentData);

                            content.FileSize = contentLength;
                            content.Length = value.Length;
                            content.Value = new StringReader(value);

                            commentLink = "Файл";
                        }
                        else if (settings.ContentStorageType == StorageType.UploadService)
                        {
                            // сохраняем файл во внешний provider
                            string key = upClient.UploadFile("RMS", new UploadFileInfo { FileName = fileName, Checksum = CalcMd5Hash(stream), Size = contentLength }, stream, false, true);

                            // построим новую ссылку к этому файлу
                            downloadUri.Query = string.Format("fileLink={0}", key);

                            // CalcMd5Hash reads the stream to its end and rewinds it, so
                            // UploadFile then reads it from the start. The returned key becomes
                            // the query of the download link stored in the .url content.
                            content.Name = String.Format("{0}.url", fileName);
                            content.Type = "text/plain";
                            content.FileSize = contentLength;
                            content.Length = 0;
                            content.Value = new StringReader(string.Format("[InternetShortcut]{0}URL={1}", Environment.NewLine, downloadUri)); // запись данных файла в type и value
                        }

                        // The comment records the storage kind, plus the FTP directory and the
                        // file name.
                        content.Comment = string.Format("{0} с фтп по пути {1}:{2}", commentLink, dirName, fileName);
                        Channel.SaveMessageContent(content, cancelToken);
                    }

                // разбираем архив и кладем вложения
                if (settings.AttachmentUnpackEnabled && archive)
                {
                    // The stream is rewound after detection, and the archive is read with code
                    // page 866 as its name encoding.
                    stream.Position = 0;
                    using (var zip = Ionic.Zip.ZipFile.Read(stream, new Ionic.Zip.ReadOptions { Encoding = System.Text.Encoding.GetEncoding(866) }))
                    {
                        zip.AlternateEncoding = System.Text.Encoding.UTF8;
                        zip.AlternateEncodingUsage = Ionic.Zip.ZipOption.AsNecessary;

                        foreach (var entry in zip.Entries)
                        {
                            using (MessageContent content = new MessageContent(messageLink))
                            {
                                using (var dataStream = new MemoryStream())
                                {
                                    entry.Extract(dataStream);
                                    dataStream.Position = 0;

                                    bool ignoreStorageMask = settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(entry.FileName, settings.ContentStorageTypeIgnoreMask); // создаем с данными файла данные type, значение для контента если маска имени порождает храннение в базе

                                    string commentLink = "Ссылка на файл";
                                    if (settings.ContentStorageType == StorageType.FileSystem && !ignoreStorageMask) // сохранение в файловой системе - создаем контент с ссылкой путь на файл
                                    {
                                        // Entries are stored like single files, with the archive
                                        // name as an extra directory:
                                        // ContentStorageDir\IN\<subject>\<dir>\<archive>\<entry>.
                                        // CombineInside rejects entry names such as ..\..\x that
                                        // would leave the storage directory.
                                        string filePath = CombineInside(settings.ContentStorageDir, "IN", messageSubject, dirName, fileName, entry.FileName);

                                        // Сохранение содержимого в файл
                                        try
                                        {
                                            FileAdapter.SaveFile(filePath, dataStream);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new InvalidOperationException(string.Format("Ошибка сохранения контента в файл \"{0}\".", filePath), ex);
                                        }

                                        content.Name = String.Format("{0}.url", entry.FileName);
                                        content.Type = "text/plain";
                                        content.FileSize = (int)entry.UncompressedSize; // NOTE: для ContentType не надо ставить “base64” и записывать в Length
                                        content.Length = 0;
                                        content.Value = new StringReader(string.Format("[InternetShortcut]{0}URL=file://{1}", Environment.NewLine, filePath));  // запись данных файла в type и value
                                    }
                                    else if (settings.ContentStorageType == StorageType.Database || ignoreStorageMask) // сохранение в базе данных
                                    {
                                        content.Name = entry.FileName;
                                        content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";

                                        string value = Convert.ToBase64String(dataStream.ToArray());

                                        content.FileSize = (int)entry.UncompressedSize;
                                        content.Length = value.Length;
                                        content.Value = new StringReader(value);

                                        commentLink = "Файл";
                                    }
                                    else if (settings.ContentStorageType == StorageType.UploadService)
                                    {
                                        // сохраняем файл во внешний provider
                                        string key = upClient.UploadFile("RMS", new UploadFileInfo { FileName = entry.FileName, Checksum = CalcMd5Hash(dataStream), Size = entry.UncompressedSize }, dataStream, false, true);

                                        // построим новую ссылку к этому файлу
                                        downloadUri.Query = string.Format("fileLink={0}", key);

                                        // CalcMd5Hash rewinds the extracted stream before
                                        // UploadFile reads it.
                                        content.Name = String.Format("{0}.url", entry.FileName);
                                        content.Type = "text/plain";
                                        content.FileSize = (int)entry.UncompressedSize;
                                        content.Length = 0;
                                        content.Value = new StringReader(string.Format("[InternetShortcut]{0}URL={1}", Environment.NewLine, downloadUri)); // запись данных файла в type и value
                                    }

                                    content.Comment = string.Format("{0} из {1}:{2} с именем {3}", commentLink, dirName, fileName, entry.FileName);
                                    Channel.SaveMessageContent(content, cancelToken);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The outer stream is disposed whichever path was taken.
                stream.Dispose();
            }
        }

        /// <summary>
        /// Объединяет части пути и проверяет, что результат находится внутри базового каталога.
        /// </summary>
        private static string CombineInside(string baseDir, params string[] parts)
        {
            // Combines the parts and resolves both the base and the result to full paths; if the
            // result is not under the base, it throws, and otherwise it returns the unresolved
            // combined path. A separator is appended to the base, so C:\data does not accept
            // C:\data2\x, and case is ignored. For example, base C:\store with parts IN, 42 and
            // ..\..\x resolves to C:\x and throws. A rooted part replaces the earlier ones in
            // Path.Combine and is caught the same way. An empty base means the current directory.
            string path = Path.Combine(new[] { baseDir ?? "" }.Concat(parts).ToArray());
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.Format("Путь к файлу \"{0}\" выходит за пределы каталога \"{1}\".", path, root));
            return path;
        }

        /// <summary>
        /// Calculates an md5 hash from a Stream
        /// </summary>
        /// <param name="stream">stream to hash</param>
        /// <returns>md5 hash string of the stream</returns>
        public static string CalcMd5Hash(System.IO.Stream stream)
        {
            // Hashes from the stream's current position to its end and returns 32 lowercase hex
            // characters. The stream must be seekable, because it is rewound to 0 afterwards.
            StringBuilder sb = new StringBuilder();
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(stream))
                    sb.Append(b.ToString("x2")); // hex digits lowercase
            }

            stream.Position = 0; // reset stream for further use

            return sb.ToString();
        }

        /// <summary>
        /// проверяет на соответствие набору регулярных масок.
        /// </summary>
        /// <param name="value">Проверяемое значение.</param>
        /// <param name="maskList">Строка с набором масок для разбора, разделенных символом ';'.</param>
        static bool CheckIgnoreMask(String value, string maskList)
        {
            // A null or empty mask list matches nothing.
            if (String.IsNullOrEmpty(maskList))
                return false;

            // Each ';'-separated entry is a regular expression matched anywhere in the value:
            // \.pdf$ matches a.pdf. An empty entry, as left by a trailing ';', matches every
            // value, and an invalid pattern throws.
            String[] regList = maskList.Split(';');
            foreach (var mask in regList)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(value, mask))
                    return true;
            }
            return false;
        }

        #endregion

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Runs only once: disposed is set in the finally block, so even a failure while
            // releasing is not retried.
            if (disposed)
                return;

            try
            {
                if (disposing)
                {
                    // Timers are stopped first, so handlers already in flight do not restart them;
                    // then the timers and all three adapters are released.
                    OnCancel();

                    foreach (ValueTimer timer in requestTimers)
                    {
                        timer.Dispose();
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

        /// <summary>
        /// The finalizer releases no managed objects; it only marks the instance as disposed.
        /// </summary>
        ~MessageProcessor()
        {
            Dispose(false);
        }

        #endregion
    }
    #endregion
}
