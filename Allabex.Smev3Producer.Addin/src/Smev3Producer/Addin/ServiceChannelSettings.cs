using System;
using System.Collections.Generic;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Queries;

namespace Smev3Producer.Addin
{
    /// <summary>
    /// Класс параметров, описывающий атрибуты уникальности интеграции и используемых транспортных каналов
    /// </summary>
	public sealed class ServiceChannelSettings : ChannelSettingsBase
	{
		/// <summary>
		/// Префикс значения всех настроек для Smev3ProducerAddin
		/// </summary>
		public const string TAG_PREFIX = "SMEV3PROD.";

        /// <summary>
		/// Значения настроек по-умолчанию
		/// </summary>
        public const string DEFAULT_PROPERTIES = 
        "{ Name: 'SMEV3PROD.CHANNEL', Type: 'String', Comment: 'Вирт.адрес канала поставщика' }, " +
        "{ Name: 'SMEV3PROD.CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx}', Comment: 'Серийный номер сертификата в хранилище My\\LocalMachine' }, " +
        "{ Name: 'SMEV3PROD.CRYPTO_SERVICE.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать сервис для подписи сообщений' }, " +
        "{ Name: 'SMEV3PROD.CRYPTO_SERVICE.URL', Type: 'Uri', Format: 'net.tcp://{host:port}', Comment: 'Url адрес крипто-сервиса' }," +
        "{ Name: 'SMEV3PROD.USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать прокси сервер' }, " +
        "{ Name: 'SMEV3PROD.Expect100Continue', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, " +
        "{ Name: 'SMEV3PROD.SMEV.TEMPLATES', Type: 'String', Value: 'Templates', Comment: 'Путь к шаблонам сообщений' }, " +
        "{ Name: 'SMEV3PROD.SMEV.SOAP_ACTIONS', Type: 'String', Value: 'urn:SendResponse;urn:GetRequest;urn:Ack', DefaultValue: 'urn:SendResponse;urn:GetRequest;urn:Ack', Format: 'urn:SendResponse;urn:GetRequest;urn:Ack', Comment: 'SOAPAction сообщений (для заголовков, указывается через ;)' }, " +
        "{ Name: 'SMEV3PROD.SMEV.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2]', Comment: 'Версия СМЭВ3' }, " +
        "{ Name: 'SMEV3PROD.SOAP.NAMESPACE', Type: 'String', Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', Value: 'http://schemas.xmlsoap.org/soap/envelope/', Comment: 'Namespace версии SOAP протокола' }, " +
        "{ Name: 'SMEV3PROD.SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{д.чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }, " +
        "{ Name: 'SMEV3PROD.SCAN.THREADS', Type: 'Int', Value: '1', Comment: 'Число потоков обработки очереди входящих сообщений' }, " +
        "{ Name: 'SMEV3PROD.SCAN.THREADS.SELECTOR', Type: 'String', Value: 'ALL', DefaultValue: 'ALL', Format: 'ALL;Ns1|Tag1;Ns2|Tag2', Comment: 'Распределение типов запросов по потокам для обработки очереди входящих сообщений (ALL - без фильтра, Ns|Tag - пара ОБЯЗАТЕЛЬНО; количество потоков используется для каждого параметра)' }, " +
        "{ Name: 'SMEV3PROD.FTP.URL', Type: 'Uri', Value: 'ftp://localhost/', Comment: 'Адрес Ftp сервера' }, " +
        "{ Name: 'SMEV3PROD.FTP.LOGIN', Type: 'String', Comment: 'Логин для входа на Ftp сервер' }, " +
        "{ Name: 'SMEV3PROD.FTP.PASSWORD', Type: 'String', Comment: 'Пароль для входа на Ftp сервер' }, " +
        "{ Name: 'SMEV3PROD.FTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций' }, " +
        "{ Name: 'SMEV3PROD.HTTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций при обработке HTTP-ссылок' }, " +
        "{ Name: 'SMEV3PROD.HTTP.TRUST_ALL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Доверять всем сертификатам при соединении по HTTP-ссылкам' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.STORAGE_TYPE', Type: 'Enum', Value: 'Database', DefaultValue: 'Database', Format: '[Database | FileSystem | UploadService]', Comment: 'Тип хранилища контента сообщений' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.STORAGE_TYPE.IGNORE_MASK', Type: 'String', Value: '', Format: '', Comment: 'Маска файлов для хранения в Database, в случае если выбран иной тип хранилища контента сообщений (в виде регистрозависимых регулярных выражений разделенных символом ;)' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.STORAGE_DIR', Type: 'String', Value: 'App_Data', Comment: 'Директория хранения файлов' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.STORAGE_URL', Type: 'String', Value: 'http://localhost/UploadService', Comment: 'Адрес сервиса ОД (первичных документов)' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.STORAGE_URL.CREDENTIALS', Type: 'String', Value: '', Format: 'login:pass', Comment: 'Учетные данные к сервису ОД (первичных документов)' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.UNPACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Распаковывать архивированный контент' }, " +
        "{ Name: 'SMEV3PROD.CONTENT.SAVE_PACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Сохранять архивированный контент после распаковки' }, " +
        "{ Name: 'SMEV3PROD.NODE_ID', Type: 'String', Comment: 'Идентификатор нода' }, " +
        "{ Name: 'SMEV3PROD.HEADERS', Type: 'String', Comment: 'Заголовки запроса (набор параметров=значений разбитый последовательно символом \"\\\")' } ";

		/// <summary>
		/// Конструктор класса
		/// </summary>
		/// <param name="properties">Набор настроек</param>
		public ServiceChannelSettings( IEnumerable<ChannelProperty> properties )
			: base( TAG_PREFIX, properties )
		{
		}

        /// <summary>
        /// Virtual address of the producer channel taken from the CHANNEL setting; an unset value
        /// gives an empty string, not null.
        /// </summary>
        public string Producer
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CHANNEL"), ""); }
        }

        /// <summary>
        /// Серийный номер сертификата
        /// </summary>
        public string CertNumber
        {
            // The serial number is returned as typed, so any spaces in the configured format stay
            // in the string.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CERT_NUMBER"), ""); }
        }

        /// <summary>
        /// Использование прокси сервера
        /// </summary>
        public bool UseWebProxy
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_WEBPROXY"), false); }
        }

        /// <summary>
        /// Игнорировать ошибки HTTP 417 в защищенном режиме
        /// </summary>
        public bool Expect100Continue
        {
            // When set, this enables the 100-Continue behaviour that the settings comment links to
            // HTTP 417 Expectation Failed replies.
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "Expect100Continue"), false); }
        }

        /// <summary>
        /// Путь к папке с шаблонами
        /// </summary>
        public string TemplatesDir
        {
            // The relative default "Templates" is joined by Templates with the SMEV version
            // folder, so templates are read from Templates/<version>/<name>.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.TEMPLATES"), "Templates"); }
        }

        /// <summary>
        /// Returned in the order given by the setting, split on ';'. With the default this yields
        /// three entries: urn:SendResponse, urn:GetRequest, urn:Ack. Empty parts between doubled
        /// separators are kept, so positional lookups shift.
        /// </summary>
        public string[] SoapActions
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.SOAP_ACTIONS"), "urn:SendResponse;urn:GetRequest;urn:Ack").Split(';'); }
        }

        /// <summary>
        /// Используемая версия СМЭВ3
        /// </summary>
        public string Smev3Version
        {
            // Unlike the settings list, which carries '1.2', the getter falls back to an empty
            // string. An empty version then collapses the template path and the SMEV namespaces
            // built from it.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.VERSION"), ""); }
        }

        /// <summary>
        /// Namespace используемой версии SOAP 
        /// </summary>
        public string SoapNamespace
        {
            // The default is the SOAP 1.1 envelope namespace. It is written into every template
            // through {SOAP_VER}, while MtomSoapEnvelop always binds "soap" to the 1.1 namespace
            // whatever this returns.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SOAP.NAMESPACE"), "http://schemas.xmlsoap.org/soap/envelope/"); }
        }

        /// <summary>
		/// Интервал разбора ответов
		/// </summary>
		public TimeSpan ScanInterval
		{
			// ParseTime is given a non-null fallback here, and .Value unwraps it, so a missing
			// setting yields 10 seconds.
			get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "SCAN.INTERVAL"), TimeSpan.FromSeconds(10)).Value; }
		}

		/// <summary>
		/// Кол-во потоков разбора ответов
		/// </summary>
		public int ScanThreads
		{
			get { return Parser.ParseInt(PropertyValue(TAG_PREFIX + "SCAN.THREADS"), 1); }
		}

        /// <summary>
		/// Распределение типов запросов по потокам
		/// </summary>
		public string ScanThreadsSelector
		{
			// "ALL" means no filter. Otherwise entries are separated by ';' and each is a Ns|Tag
			// pair, and the thread count applies to every entry.
			get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SCAN.THREADS.SELECTOR"), "ALL"); }
		}

		/// <summary>
		/// Адрес Ftp сервера
		/// </summary>
		public Uri FtpUrl
		{
			get { return Parser.ParseUri(PropertyValue(TAG_PREFIX + "FTP.URL"), UriKind.Absolute, new Uri("ftp://localhost/")); }
		}

		/// <summary>
		/// Логин с котором выполняется вход на Ftp сервер
		/// </summary>
		public string FtpLogin
		{
			get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.LOGIN"), ""); }
		}

		/// <summary>
		/// Пароль для входа на Ftp сервер
		/// </summary>
		public string FtpPassword
		{
			get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.PASSWORD"), ""); }
		}

		/// <summary>
		/// Время ожидания операций с файлами на Ftp-сервере
		/// </summary>
		public TimeSpan FtpTimeout
		{
			// Here the code falls back to TimeSpan.Zero, not the 30 seconds listed in the settings
			// string, so an unset value means a zero timeout.
			get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "FTP.TIMEOUT"), TimeSpan.Zero).Value; }
		}

		/// <summary>
		/// Время ожидания операций с HTTP-сервером
		/// </summary>
		public TimeSpan HttpTimeout
		{
			// The fallback is zero here too, not the 30 seconds from the settings list.
			get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "HTTP.TIMEOUT"), TimeSpan.Zero).Value; }
		}

		/// <summary>
		/// Доверять всем по умолчанию
		/// </summary>
		public bool HttpTrustAll
		{
			get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "HTTP.TRUST_ALL"), false); }
		}

        /// <summary>
        /// Тип хранилища вложений и сообщений
        /// </summary>
        public string ContentStorageType
        {
            // The accepted values are Database, FileSystem or UploadService, with Database used
            // when unset.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE"), StorageType.Database); }
        }

        /// <summary>
        /// Маска файлов, которые будут сохраняться локально, независимо от типа хранилища
        /// </summary>
        public string ContentStorageTypeIgnoreMask
        {
            // Semicolon-separated, case-sensitive regular expressions. Files that match are kept
            // in Database whatever storage type is chosen.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE.IGNORE_MASK"), ""); }
        }

        /// <summary>
        /// Путь к папке хранения принятых сообщений и вложений
        /// </summary>
        public string ContentStorageDir
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_DIR"), "App_Data"); }
        }

        /// <summary>
        /// Url сервиса ОД через который сохраняются вложения
        /// </summary>
        public string ContentStorageUrl
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL"), "http://localhost/UploadService"); }
        }

        /// <summary>
        /// Учетные данные к сервису ОД через который сохраняются вложения
        /// </summary>
        public string ContentStorageUrlCreds
        {
            // Expected in login:pass form. An empty string means no credentials are configured.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL.CREDENTIALS"), ""); }
        }

        /// <summary>
        /// Использовать общий доступ (СМБ) к папке хранения файлов FsShare
        /// </summary>
        public bool UseShare
        {
            // USE_SHARE and the SHARE.* keys below are not in DEFAULT_PROPERTIES, so they only
            // take effect when added to the channel properties by hand.
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_SHARE"), false); }
        }

        /// <summary>
        /// Адрес общей сетевой папки, например \\localhost\Content
        /// </summary>
        public string SharePath
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PATH"), ""); }
        }

        /// <summary>
        /// Лоигин на сетевую папку FsShare
        /// </summary>
        public string ShareLogin
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.LOGIN"), ""); }
        }

        /// <summary>
        /// Пароль на сетевую папку FsShare
        /// </summary>
        public string SharePassword
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PASSWORD"), ""); }
        }

        /// <summary>
        /// Использовать сервис для подписания сообщений
        /// </summary>
        public bool CryptoServiceEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.ENABLED"), false); }
        }
        
        /// <summary>
        /// Url сервиса подписи
        /// </summary>
        public string CryptoServiceUrl
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.URL"), ""); }
        }
        
        /// <summary>
        /// Идентификатор нода при использовании промежуточных точек запроса
        /// </summary>
        public string NodeId
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "NODE_ID"), ""); }
        }

        /// <summary>
        /// Заголовки запроса, указывается в формате параметр=значение, параметры разделяются символом \
        /// </summary>
        public string Headers
        {
            // Parameter=value pairs separated by a backslash, returned unsplit.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HEADERS"), ""); }
        }

        /// <summary>
        /// Распаковывать сообщения и вложения
        /// </summary>
        public bool AttachmentUnpackEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.UNPACK.ENABLED"), false); }
        }

        /// <summary>
        /// Сохранять архивы сообщений и вложений на диск в дополнение к распакованным.
        /// </summary>
        public bool AttachmentSaveZipEnabled
        {
            // Relevant only together with AttachmentUnpackEnabled: it keeps the archive in
            // addition to the unpacked content.
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.SAVE_PACK.ENABLED"), false); }
        }
	}
}
