/*
 * Registers and implements a channel that serves as a producer on SMEV3. An attribute on an empty
 * marker class declares the channel type, its default endpoint and timeout, and the list of
 * properties it accepts. The channel class runs the lifecycle: Open validates settings, configures
 * a Smev3Adapter and builds a MessageProcessor over it and the message templates. Run checks
 * connectivity and then starts the processor's periodic polling with a shared cancel token, which
 * OnStopping and OnClosing cancel. ReceiveMessage executes command messages locally and hands
 * every other message to the processor for sending. Open must run before Run, TryConnect,
 * CheckState and the web helper methods, since the adapter and processor are created there.
 */
using System;
using System.Linq;
using System.Net;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Data;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;
using Allabex.Smev3Producer.Addin.Adapters;
using Allabex.Smev3Producer.Addin.Commands;
using System.IO;

namespace Allabex.Smev3Producer.Addin
{
    /// <summary>
    /// Описатель канала поставщика СМЭВ3.
    /// </summary>
    [ChannelDescription(ChannelConstants.CHANNEL_SMEV3_PROD, typeof(ServiceChannel),
        RealAddress = "http://smev3-n0.test.gosuslugi.ru:7500/smev/v1.2/ws",
        Timeout = 30,

        IconName = "favicon.png",
        AllowMultipleInstances = true, IsolatedDomain = true,
        Comment = "Канал поставщик СМЭВ3",
        Properties =
            "[" +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CHANNEL', Type: 'String', Comment: 'Вирт.адрес канала поставщика' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx} [;{xxxx xxxx xxxx xxxx xxxx}]', Comment: 'Серийный номер сертификата в хранилище My/LocalMachine (возможно указания нескольких значений разделяемые точкой запятой ; )' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CRYPTO_SERVICE.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать сервис для подписи сообщений' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CRYPTO_SERVICE.URL', Type: 'Uri', Format: 'net.tcp://{host:port}', Comment: 'Url адрес крипто-сервиса' }," +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать прокси сервер' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".Expect100Continue', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SMEV.TEMPLATES', Type: 'String', Value: 'Templates', Comment: 'Путь к шаблонам сообщений' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SMEV.SOAP_ACTIONS', Type: 'String', Value: 'urn:SendResponse;urn:GetRequest;urn:Ack', DefaultValue: 'urn:SendResponse;urn:GetRequest;urn:Ack', Format: 'urn:SendResponse;urn:GetRequest;urn:Ack', Comment: 'SOAPAction сообщений (для заголовков, указывается через ;)' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SMEV.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2 | 1.3]', Comment: 'Версия СМЭВ3' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SMEV.ACK_ERROR.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Отправлять подтверждение в случае ошибки (AckRequest)' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SOAP.NAMESPACE', Type: 'String', Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', Value: 'http://schemas.xmlsoap.org/soap/envelope/', Comment: 'Namespace версии SOAP протокола' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{д.чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SCAN.THREADS', Type: 'Int', Value: '1', Comment: 'Число потоков обработки очереди входящих сообщений' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SCAN.THREADS.SELECTOR', Type: 'String', Value: 'ALL', DefaultValue: 'ALL', Format: 'ALL;Ns1|Tag1;Ns2|Tag2', Comment: 'Распределение типов запросов по потокам для обработки очереди входящих сообщений (ALL - без фильтра, Ns|Tag - пара ОБЯЗАТЕЛЬНО; количество потоков используется для каждого параметра)' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".FTP.URL', Type: 'Uri', Value: 'ftp://localhost/', Comment: 'Адрес Ftp сервера' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".FTP.LOGIN', Type: 'String', Comment: 'Логин для входа на Ftp сервер' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".FTP.PASSWORD', Type: 'String', Comment: 'Пароль для входа на Ftp сервер', Secret: true }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".FTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HTTPS3.URL', Type: 'String', Value: '', Comment: 'Адрес S3 хранилища' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HTTPS3.LOGIN', Type: 'String', Comment: 'Логин для входа на S3' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HTTPS3.PASSWORD', Type: 'String', Comment: 'Пароль для входа на S3', Secret: true }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HTTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций при обработке HTTP-ссылок' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HTTP.TRUST_ALL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Доверять всем сертификатам при соединении по HTTP-ссылкам' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.STORAGE_TYPE', Type: 'Enum', Value: 'Database', DefaultValue: 'Database', Format: '[Database | FileSystem | UploadService]', Comment: 'Тип хранилища контента сообщений' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.STORAGE_TYPE.IGNORE_MASK', Type: 'String', Value: '', Format: '', Comment: 'Маска файлов для хранения в Database, в случае если выбран иной тип хранилища контента сообщений (в виде регистрозависимых регулярных выражений разделенных символом ;)' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.STORAGE_DIR', Type: 'String', Value: 'App_Data', Comment: 'Директория хранения файлов' }, " +
            // use this params only for UploadService
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.STORAGE_URL', Type: 'String', Value: 'http://localhost/UploadService', Comment: 'Адрес сервиса ОД (первичных документов)' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.STORAGE_URL.CREDENTIALS', Type: 'String', Value: '', Format: 'login:pass', Comment: 'Учетные данные к сервису ОД (первичных документов)' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.UNPACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Распаковывать архивированный контент' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".CONTENT.SAVE_PACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Сохранять архивированный контент после распаковки' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".NODE_ID', Type: 'String', Comment: 'Идентификатор нода' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".HEADERS', Type: 'String', Comment: 'Заголовки запроса (набор параметров=значений разбитый последовательно символом \"\\\")' }, " +

            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SCAN.MAX_MESSAGES', Type: 'Int', Value: '0', DefaultValue: '0', Comment: 'Максимальное количество (квота) входящих сообщений в очереди' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".WSDL', Type: 'String', Value: '', Comment: 'Адреса размещения электронного сервиса WSDL' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SMEV.QUEUE_STATUS.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Включить прием и отображение очереди' }, " +
            "{ Name: '" + ChannelConstants.CHANNEL_SMEV3_PROD + ".SAVE.NAMESPACE', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Хранить ВС у сообщений' } " +
            ", { Name: 'MSGBOX.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать внешнюю БД сообщений' }, " +
            "{ Name: 'MSGBOX.TIMEOUT', Type: 'Time', Value: '00:00:00', DefaultValue: '00:00:00', Format: '{чч:мм:сс}', Comment: 'Таймаут выполнения' }, " +
            "{ Name: 'MSGBOX.SCHEMA', Type: 'String', Value: 'dbo', DefaultValue: 'dbo', Comment: 'Имя схемы БД' }, " +
            "{ Name: 'MSGBOX.PROVIDER', Type: 'Enum', Value: 'MSSQL', Format: '[MSSQL | ORACLE | MYSQL | SQLITE | POSTGRESQL]', Comment: 'Тип БД' }, " +
            "{ Name: 'MSGBOX.CONNECTION', Type: 'String', Value: 'Data Source=server\\instance; Initial Catalog=database; User ID=user; Password=password', Comment: 'Строка подключения к БД' }" +
            "]")]
    public sealed class ServiceChannelDescription { }

    /// <summary>
    /// Канал поставщика СМЭВ3.
    /// Встроенный.
    /// </summary>
    public sealed class ServiceChannel : WebappRutimeBase
    {
        /// <summary>
        /// Set in Open only when the channel's configured log level equals "TRACE" exactly, using a
        /// case-sensitive ordinal comparison; CheckState reads it to decide whether to log the
        /// fetched WSDL text.
        /// </summary>
        public bool IsTrace;

        #region Fields

        private SettingsValidator settingsValidator;
        /// <summary>
        /// Created in Open and null before that, which is why Dispose checks it before disposing.
        /// </summary>
        private MessageProcessor messageProcessor;
        /// <summary>
        /// Guards Dispose so its body runs at most once, even when called from several threads.
        /// </summary>
        private bool disposed = false;
        private Smev3Adapter smev3Adapter;
        /// <summary>
        /// Shared by the polling started in Run or ReceiveMessage and by the stop and close hooks
        /// that cancel it; Run replaces it once it has been cancelled, and Dispose disposes the
        /// current instance.
        /// </summary>
        private ReliableToken cancelToken;

        #endregion
        #region Constructor / Destructor

        /// <summary>
        /// Settings are parsed from Info.Properties once, here, and every later method reads this
        /// same ServiceChannelSettings instance; the token is taken with CancelEvent.AllBefore
        /// before anything can start polling.
        /// </summary>
        public ServiceChannel(IMessageService service, ChannelHostBase channel) : base(service, channel)
        {
            settingsValidator = new SettingsValidator(MessageService, Info);
            Settings = new ServiceChannelSettings(Info.Properties);
            cancelToken = GetReliableToken(CancelToken.CancelEvent.AllBefore);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Настройки канала.
        /// </summary>
        public ServiceChannelSettings Settings { get; private set; }

        #endregion
        #region Methods: Public override

        public override void Open()
        {
            // Settings are validated before base.Open and before any adapter or processor is built
            // from them.
            settingsValidator.ValidateSettings();

            base.Open();

            // Trace mode is fixed at open time, so a change to the log level is seen only on the
            // next Open.
            IsTrace = "TRACE".Equals(this.ChannelSettings.LogLevel);
            // A new adapter is created on every Open and configured before the processor receives
            // it, so the processor never sees an unconfigured adapter.
            smev3Adapter = new Smev3Adapter();
            SetAdapterParameters(smev3Adapter);
            // The templates folder is resolved against the application base directory; with the
            // default value 'Templates' it becomes a Templates subfolder there, while an absolute
            // TemplatesDir is returned unchanged by Path.Combine.
            var templatesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.TemplatesDir);
            Templates templates = new Templates(templatesDir, Settings.Smev3Version, Settings.SoapNamespace);

            // The processor shares the adapter and templates built above, and the channel itself
            // is passed so the processor can call back into it.
            messageProcessor = new MessageProcessor(MessageService, this, smev3Adapter, templates);

            // К этому моменту должны выполняться подключения (попытка будет делаться стандартно в методе Run() после Open()):
            // 1. Подключение к крипто-провайдеру (в случае канала плош проверяет наличие сертификата в системе).
            // 2. Подключение к адресу поставщика СМЭВ3.
            // 3. Подключение к внутреннему каналу обработки запросов.
            IsOpened = true;
        }

        /// <summary>
        /// Connectivity is checked first, and a failure rethrows the stored exception, so neither
        /// base.Run nor the polling starts when any check fails.
        /// </summary>
        public override void Run()
        {
            if (!TryConnect(out var error)) throw error;

            base.Run();

            // After a stop or close the token is already cancelled; it is disposed and replaced so
            // that the polling started below does not receive a token that is cancelled from the
            // start.
            if (cancelToken.IsCancellationRequested)
            {
                cancelToken.Dispose();
                cancelToken = GetReliableToken(CancelToken.CancelEvent.AllBefore);
            }

            // Polling uses Settings.ScanInterval, whose declared default is ten seconds.
            messageProcessor.StartRequestSmevMessages(Settings.ScanInterval, cancelToken);

        }

        protected override void OnStopping()
        {
            base.OnStopping();
            // Base stopping logic runs first; cancelling the shared token afterwards signals the
            // polling started with it.
            cancelToken.Cancel();
        }

        protected override void OnClosing()
        {
            base.OnClosing();
            // Same order as OnStopping: base closing logic first, then the shared token is
            // cancelled.
            cancelToken.Cancel();
        }

        /// <summary>
        /// Runs three independent checks: the database through the base class, the SMEV3 endpoint
        /// through the adapter using the WSDL setting, and the channel named by Settings.Producer.
        /// Each check reports failure by throwing, so a single try block captures any failure.
        /// Info.Online reflects the outcome, and Run and Ping rethrow the error it returns.
        /// </summary>
        public override bool TryConnect(out Exception error)
        {
            error = null;
            
            var checkDb = new Action(() => 
            {
                if (!base.TryConnect(out var database_error)) throw database_error;
            });

            var checkSmev = new Action(() =>
            {
                if (!smev3Adapter.TryConnect(Settings.Wsdl, out var adapter_error)) throw adapter_error;
            });

            var checkProducer = new Action(() =>
            {
                // The producer channel is looked up by name on every call instead of being cached,
                // so the current registration is checked.
                if (!MessageService.ChannelManager.GetChannel(Settings.Producer).TryConnect(out var producer_error)) throw producer_error;
            });

            var checkConnectTasks = new[] { checkDb, checkSmev, checkProducer };

            try
            {
                // ForAll runs the checks concurrently, so their order is not fixed, and exceptions
                // from the actions reach the catch wrapped in an AggregateException, which is what
                // callers receive as the error.
                checkConnectTasks.AsParallel().ForAll(action => action());

                Info.Online = true;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                Info.Online = false;
                return false;
            }            
        }

        public override void CheckState()
        {
            // Unlike TryConnect, these checks run one after another and the first exception
            // propagates to the caller: database schema, then producer channel state, then WSDL
            // retrieval.
            Database.ValidateSchema();

            var producerChannel = MessageService.ChannelManager.GetChannel(Settings.Producer);
            producerChannel.CheckState();

            // Fetching the WSDL proves the SMEV3 endpoint answers; its text is logged only in
            // trace mode.
            var wsdlText = smev3Adapter.GetServiceWsdl(Settings.Wsdl);
            if (IsTrace) LogTrace(wsdlText);

        }

        /// <summary>
        /// Выполнить процедуру восстановления состояния.
        /// Обновление внешних ресурсов на основе настроек в случае их изменения, автоматическое управление каналами и т.п. функции.
        /// </summary>
        public override void Repair()
        {
            // The database schema is brought up to date before the producer channel is repaired.
            Database.CreateOrUpdateSchema();
            var producerChannel = MessageService.ChannelManager.GetChannel(Settings.Producer);
            producerChannel.Repair();
        }

        /// <summary>
        /// Проверить канал в работе
        /// </summary>
        public override void Ping()
        {
            // TryConnect already sets Info.Online; Ping turns a false result into an exception so
            // that failure is reported by throwing, and Online is false in that case.
            try
            {
                if (!TryConnect(out var error)) throw error;
                Info.Online = true;
            }
            catch
            {
                Info.Online = false;
                throw;
            }
        }


        #endregion
        #region Methods: Protected override

        /// <summary>
        /// Splits incoming messages by type: command messages are executed locally and may return a
        /// linked result message, while every other message is sent to SMEV3 through the processor.
        /// </summary>
        protected override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            // Обработка команд
            if (msg.Type == MessageConstants.TYPE_COMMAND)
            {
                // Holds the link of the message the command produced; it stays null if the command
                // throws.
                int? linkedMessageLink = null;
                try
                {
                    switch (msg.Name)
                    {
                        // Загрузка файла в Ftp сервер
                        case UploadFileToFtpCommand.NAME:
                            // The using block disposes the command even when Execute throws.
                            using (var command = new UploadFileToFtpCommand(MessageService, this))
                            {
                                linkedMessageLink = command.Execute(THIS, msg.LINK, reliable);
                            }
                            break;

                        default:
                            // An unknown command name ends up in the same catch as a failing
                            // command, so the message is marked as an error there as well.
                            throw new InvalidOperationException(string.Format(MessageConstants.ERROR_UNKNOWN_COMMAND_MESSAGE_TEMPLATE, msg.Name));
                    }
                }
                catch (Exception ex)
                {
                    // Заменить статус сообщения на ошибочный, добавить информацию об ошибке
                    msg.SetStatus(MessageConstants.STATUS_ERROR, ex.ToString());
                    // The error status is saved through THIS.SaveMessage before the exception is
                    // rethrown, so the failure is stored even though the caller also receives the
                    // exception.
                    THIS.SaveMessage(msg, reliable);

                    throw;
                }

                // Both null and 0 mean the command produced no linked message, so no reply is
                // returned.
                if (linkedMessageLink == null || linkedMessageLink == 0)
                {
                    // Считаем, что выполнение команды производилось синхронно и результат не нужен
                    return null;
                }
                else
                {
                    // Вернуть результат выполнения внешней команды ответным сообщением
                    return THIS.GetMessage(linkedMessageLink.Value);
                }
            }
            else
            {
                // The answer comes from the processor; when polling is not running and an answer
                // was obtained, polling is started again with the current token and interval.
                var answer = messageProcessor.SendMessageToSmev(msg, reliable);
                // если задача запущена после повторного старта, то запускаем ее повторно
                // если задача уже есть, то ничего происходит
                if(!messageProcessor.IsStarted && answer != null)
                  messageProcessor.StartRequestSmevMessages(Settings.ScanInterval, cancelToken);
                   
                return answer;
            }
        }

        /// <summary>
        /// Refreshes the caller's message from storage: the stored copy is loaded by msg.LINK, its
        /// values are copied into msg, and the loaded copy is then disposed, so only msg remains in
        /// use.
        /// </summary>
        public void RereadMessage(Message msg, ReliableToken reliable)
        {
            Message messageFromDb = THIS.GetMessage(msg.LINK, reliable);
            DomainObjectConverter.CloneTo(messageFromDb, msg);
            messageFromDb.Dispose();
        }



        #endregion
        #region Methods: Private

        /// <summary>
        /// Called from Open before the processor is built; it applies proxy, endpoint, timeout,
        /// 100-Continue and SOAP action settings to the adapter.
        /// </summary>
        private void SetAdapterParameters(Smev3Adapter adapter)
        {
            // A proxy is set only when UseWebProxy is on, and it is taken from the service-wide
            // web proxy settings rather than from channel properties.
            if (Settings.UseWebProxy)
            {
                // Настройки веб-прокси
                ServiceInfo serviceInfo = MessageService.GetInfo();
                WebProxySettings webProxySettings = serviceInfo.WebProxySettings;
                adapter.WebProxy = webProxySettings.CreateWebProxy();
            }

            // The endpoint and timeout come from the channel info, whose declared default timeout
            // is 30.
            adapter.Url = new Uri(Info.RealAddress);
            adapter.Timeout = Info.Timeout;
            
            adapter.Expect100Continue = Settings.Expect100Continue;

            // SOAP actions are positional: index 0 is send, 1 is get and 2 is ack, and a missing
            // entry falls back to its default; for example, with only two entries configured,
            // AckAction becomes "urn:Ack".
            adapter.SendAction = (Settings.SoapActions != null && Settings.SoapActions.Length > 0) ? Settings.SoapActions[0] : "urn:SendResponse";
            adapter.GetAction = (Settings.SoapActions != null && Settings.SoapActions.Length > 1) ? Settings.SoapActions[1] : "urn:GetRequest";
            adapter.AckAction = (Settings.SoapActions != null && Settings.SoapActions.Length > 2) ? Settings.SoapActions[2] : "urn:Ack";
        }


        #endregion
        #region Методы: Сервисные для Web-приложения

        /// <summary>
        /// These helpers for the web application delegate to the processor, so they can be used
        /// only after Open has created it.
        /// </summary>
        public WebAdapter GetWebAdapter()
        {
            return messageProcessor.webAdapter;
        }

        public byte[] SignData(byte[] data, bool isAttachHash)
        {
            return messageProcessor.SignData(data, isAttachHash);
        }

        public byte[] GetHash(byte[] data)
        {
            return messageProcessor.GetHash(data);
        }

        #endregion
        #region IDisposable implementation

        /// <summary>
        /// Double-checked disposal: the first test skips the lock when disposal is already done,
        /// and the second, inside the lock, stops a concurrent caller that was waiting on the lock
        /// from disposing again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Если объект уже был удален, то управляемые и неуправляемые ресурсы уже освобождены
            if (disposed) return;

            lock (this)
            {
                if (disposed) return;

                //Освобождаем управляемые ресурсы только при блокированном объекте
                base.Dispose(disposing);
                // Managed resources are released only on explicit disposal; the processor and the
                // current cancel token are disposed here.
                if (disposing)
                {
                    FileAdapter.CloseShareConnections();

                    if (messageProcessor != null) messageProcessor.Dispose();
                    cancelToken.Dispose();
                }

                //Освобождаем неуправляемые объекты
                disposed = true;
            }
        }

        #endregion
    }

}
