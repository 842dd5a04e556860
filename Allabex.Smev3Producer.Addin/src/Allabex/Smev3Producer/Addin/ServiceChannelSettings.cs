/*
 * Exposes the provider channel's configuration as typed, read-only properties. A constant string
 * describes each advertised setting with its name, type, value, format and caption. The
 * constructor hands the tag prefix and the supplied ChannelProperty list to ChannelSettingsBase.
 * Every getter builds its key as TAG_PREFIX plus a suffix, reads the raw text through
 * PropertyValue and converts it with a Parser method, passing a fallback value. Nothing is cached
 * here, so each read re-parses the current text, and the getters need no call order.
 */
using System;
using System.Collections.Generic;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.Smev3Producer.Addin
{
    public sealed class ServiceChannelSettings : ChannelSettingsBase
    {
        /// <summary>
        /// Every key read below starts with this prefix, and the base constructor receives it too,
        /// so changing it renames all settings at once and must stay in step with the names in
        /// DEFAULT_PROPERTIES.
        /// </summary>
        public const string TAG_PREFIX = "SMEV3PROD.";

        /// <summary>
        /// Descriptor list written as comma-separated object literals with no enclosing brackets.
        /// The first literal ends with a comma so that the + joins both parts into one list.
        /// Secret: true is set on the FTP and S3 password entries. Each Name equals TAG_PREFIX plus
        /// the suffix a getter below uses, for example SMEV3PROD.SCAN.THREADS for ScanThreads.
        /// </summary>
        public const string DEFAULT_PROPERTIES = @"{ Name: 'SMEV3PROD.CHANNEL', Type: 'String', Comment: 'Вирт.адрес канала поставщика' }, { Name: 'SMEV3PROD.CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx} [;{xxxx xxxx xxxx xxxx xxxx}]', Comment: 'Серийный номер сертификата в хранилище My/LocalMachine (возможно указания нескольких значений разделяемые точкой запятой ; )' }, { Name: 'SMEV3PROD.CRYPTO_SERVICE.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать сервис для подписи сообщений' }, { Name: 'SMEV3PROD.CRYPTO_SERVICE.URL', Type: 'Uri', Format: 'net.tcp://{host:port}', Comment: 'Url адрес крипто-сервиса' },"+
"{ Name: 'SMEV3PROD.USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать прокси сервер' }, { Name: 'SMEV3PROD.Expect100Continue', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, { Name: 'SMEV3PROD.SMEV.TEMPLATES', Type: 'String', Value: 'Templates', Comment: 'Путь к шаблонам сообщений' }, { Name: 'SMEV3PROD.SMEV.SOAP_ACTIONS', Type: 'String', Value: 'urn:SendResponse;urn:GetRequest;urn:Ack', DefaultValue: 'urn:SendResponse;urn:GetRequest;urn:Ack', Format: 'urn:SendResponse;urn:GetRequest;urn:Ack', Comment: 'SOAPAction сообщений (для заголовков, указывается через ;)' }, { Name: 'SMEV3PROD.SMEV.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2 | 1.3]', Comment: 'Версия СМЭВ3' }, { Name: 'SMEV3PROD.SMEV.ACK_ERROR.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Отправлять подтверждение в случае ошибки (AckRequest)' }, { Name: 'SMEV3PROD.SOAP.NAMESPACE', Type: 'String', Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', Value: 'http://schemas.xmlsoap.org/soap/envelope/', Comment: 'Namespace версии SOAP протокола' }, { Name: 'SMEV3PROD.SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{д.чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }, { Name: 'SMEV3PROD.SCAN.THREADS', Type: 'Int', Value: '1', Comment: 'Число потоков обработки очереди входящих сообщений' }, { Name: 'SMEV3PROD.SCAN.THREADS.SELECTOR', Type: 'String', Value: 'ALL', DefaultValue: 'ALL', Format: 'ALL;Ns1|Tag1;Ns2|Tag2', Comment: 'Распределение типов запросов по потокам для обработки очереди входящих сообщений (ALL - без фильтра, Ns|Tag - пара ОБЯЗАТЕЛЬНО; количество потоков используется для каждого параметра)' }, { Name: 'SMEV3PROD.FTP.URL', Type: 'Uri', Value: 'ftp://localhost/', Comment: 'Адрес Ftp сервера' }, { Name: 'SMEV3PROD.FTP.LOGIN', Type: 'String', Comment: 'Логин для входа на Ftp сервер' }, { Name: 'SMEV3PROD.FTP.PASSWORD', Type: 'String', Comment: 'Пароль для входа на Ftp сервер', Secret: true }, { Name: 'SMEV3PROD.FTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций' }, { Name: 'SMEV3PROD.HTTPS3.URL', Type: 'String', Value: '', Comment: 'Адрес S3 хранилища' }, { Name: 'SMEV3PROD.HTTPS3.LOGIN', Type: 'String', Comment: 'Логин для входа на S3' }, { Name: 'SMEV3PROD.HTTPS3.PASSWORD', Type: 'String', Comment: 'Пароль для входа на S3', Secret: true }, { Name: 'SMEV3PROD.HTTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций при обработке HTTP-ссылок' }, { Name: 'SMEV3PROD.HTTP.TRUST_ALL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Доверять всем сертификатам при соединении по HTTP-ссылкам' }, { Name: 'SMEV3PROD.CONTENT.STORAGE_TYPE', Type: 'Enum', Value: 'Database', DefaultValue: 'Database', Format: '[Database | FileSystem | UploadService]', Comment: 'Тип хранилища контента сообщений' }, { Name: 'SMEV3PROD.CONTENT.STORAGE_TYPE.IGNORE_MASK', Type: 'String', Value: '', Format: '', Comment: 'Маска файлов для хранения в Database, в случае если выбран иной тип хранилища контента сообщений (в виде регистрозависимых регулярных выражений разделенных символом ;)' }, { Name: 'SMEV3PROD.CONTENT.STORAGE_DIR', Type: 'String', Value: 'App_Data', Comment: 'Директория хранения файлов' }, { Name: 'SMEV3PROD.CONTENT.STORAGE_URL', Type: 'String', Value: 'http://localhost/UploadService', Comment: 'Адрес сервиса ОД (первичных документов)' }, { Name: 'SMEV3PROD.CONTENT.STORAGE_URL.CREDENTIALS', Type: 'String', Value: '', Format: 'login:pass', Comment: 'Учетные данные к сервису ОД (первичных документов)' }, { Name: 'SMEV3PROD.CONTENT.UNPACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Распаковывать архивированный контент' }, { Name: 'SMEV3PROD.CONTENT.SAVE_PACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Сохранять архивированный контент после распаковки' }, { Name: 'SMEV3PROD.NODE_ID', Type: 'String', Comment: 'Идентификатор нода' }, { Name: 'SMEV3PROD.HEADERS', Type: 'String', Comment: 'Заголовки запроса (набор параметров=значений разбитый последовательно символом \"\\\")' }, { Name: 'SMEV3PROD.SCAN.MAX_MESSAGES', Type: 'Int', Value: '0', DefaultValue: '0', Comment: 'Максимальное количество (квота) входящих сообщений в очереди' }, { Name: 'SMEV3PROD.WSDL', Type: 'String', Value: '', Comment: 'Адреса размещения электронного сервиса WSDL' }, { Name: 'SMEV3PROD.SMEV.QUEUE_STATUS.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Включить прием и отображение очереди' }, { Name: 'SMEV3PROD.SAVE.NAMESPACE', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Хранить ВС у сообщений' } ";

        /// <summary>
        /// The prefix and the property list go straight to the base class; the PropertyValue
        /// lookups in the getters depend on what that list contains.
        /// </summary>
        public ServiceChannelSettings(IEnumerable<ChannelProperty> properties)
            : base(ServiceChannelSettings.TAG_PREFIX, properties)
        {
        }


        public string Producer
        {
            // The fallback passed to the parser is the empty string.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CHANNEL"), ""); }
        }

        public string CertNumber
        {
            // Kept as one raw string; per the descriptor's format, several serial numbers may be
            // joined by ';', and this getter does not split them.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CERT_NUMBER"), ""); }
        }

        public bool UseWebProxy
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_WEBPROXY"), false); }
        }

        public bool Expect100Continue
        {
            // This key suffix is mixed-case, unlike the others, and is spelled the same way as the
            // descriptor name SMEV3PROD.Expect100Continue.
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "Expect100Continue"), false); }
        }

        public string TemplatesDir
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.TEMPLATES"), "Templates"); }
        }

        public string[] SoapActions
        {
            // Splits on ';' with no trimming, so the default yields three items: urn:SendResponse,
            // urn:GetRequest and urn:Ack. Spaces around a separator stay inside the items, and
            // 'a;;b' gives an empty middle entry.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.SOAP_ACTIONS"), "urn:SendResponse;urn:GetRequest;urn:Ack").Split(';'); }
        }

        public string Smev3Version
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.VERSION"), ""); }
        }

        public string SoapNamespace
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SOAP.NAMESPACE"), "http://schemas.xmlsoap.org/soap/envelope/"); }
        }

        public TimeSpan ScanInterval
        {
            // TimeSpan has no Value member, so ParseTime returns a nullable TimeSpan here. The
            // .Value call unwraps it and throws if the result is null. Ten seconds is passed as
            // the fallback, matching the descriptor's 00:00:10.
            get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "SCAN.INTERVAL"), TimeSpan.FromSeconds(10)).Value; }
        }

        public int ScanThreads
        {
            // Thread count for queue polling, with 1 as the fallback. Per the descriptor, this
            // count applies to each entry of ScanThreadsSelector.
            get { return Parser.ParseInt(PropertyValue(TAG_PREFIX + "SCAN.THREADS"), 1); }
        }

        public string ScanThreadsSelector
        {
            // Raw selector text: 'ALL' for no filter, or ';'-separated Ns|Tag pairs as in the
            // descriptor's format. No parsing of the pairs happens here.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SCAN.THREADS.SELECTOR"), "ALL"); }
        }

        public Uri FtpUrl
        {
            get { return Parser.ParseUri(PropertyValue(TAG_PREFIX + "FTP.URL"), UriKind.Absolute, new Uri("ftp://localhost/")); }
        }

        public string FtpLogin
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.LOGIN"), ""); }
        }

        public string FtpPassword
        {
            // Returned as plain text; the descriptor flags this entry as Secret.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.PASSWORD"), ""); }
        }

        public TimeSpan FtpTimeout
        {
            // The fallback is TimeSpan.Zero, and .Value unwraps the nullable result as in
            // ScanInterval.
            get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "FTP.TIMEOUT"), TimeSpan.Zero).Value; }
        }

        public string HttpS3Url
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.URL"), ""); }
        }

        public string HttpS3Login
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.LOGIN"), ""); }
        }

        public string HttpS3Password
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.PASSWORD"), ""); }
        }

        public TimeSpan HttpTimeout
        {
            get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "HTTP.TIMEOUT"), TimeSpan.Zero).Value; }
        }

        public bool HttpTrustAll
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "HTTP.TRUST_ALL"), false); }
        }

        public string ContentStorageType
        {
            // The fallback comes from StorageType.Database. The descriptor lists Database,
            // FileSystem and UploadService as choices, and the value is returned as text, not as
            // an enum.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE"), StorageType.Database); }
        }

        public string ContentStorageTypeIgnoreMask
        {
            // Raw mask text. The descriptor describes it as case-sensitive regular expressions
            // separated by ';', used for files kept in the database when another storage type is
            // chosen.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE.IGNORE_MASK"), ""); }
        }

        public string ContentStorageDir
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_DIR"), "App_Data"); }
        }

        public string ContentStorageUrl
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL"), "http://localhost/UploadService"); }
        }

        public string ContentStorageUrlCreds
        {
            // Expected in login:pass form per the descriptor, and returned unsplit.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL.CREDENTIALS"), ""); }
        }

        public bool UseShare
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_SHARE"), false); }
        }

        public string SharePath
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PATH"), ""); }
        }

        public string ShareLogin
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.LOGIN"), ""); }
        }

        public string SharePassword
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PASSWORD"), ""); }
        }

        public bool CryptoServiceEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.ENABLED"), false); }
        }

        public string CryptoServiceUrl
        {
            // Returned as a string, unlike FtpUrl, so no URI check happens in this getter,
            // although the descriptor types the entry as Uri.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.URL"), ""); }
        }

        public string NodeId
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "NODE_ID"), ""); }
        }

        public string Headers
        {
            // Per the descriptor, holds name=value pairs separated by a backslash; the whole text
            // is returned as one string.
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HEADERS"), ""); }
        }

        public bool AttachmentUnpackEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.UNPACK.ENABLED"), false); }
        }

        public bool AttachmentSaveZipEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.SAVE_PACK.ENABLED"), false); }
        }

        public bool SmevAckErrorEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SMEV.ACK_ERROR.ENABLED"), false); }
        }

        public bool QueueStatusEnabled
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SMEV.QUEUE_STATUS.ENABLED"), false); }
        }

        public int MaxMessages
        {
            // Quota of incoming queue messages; 0 is both the fallback and the descriptor's
            // default.
            get { return Parser.ParseInt(PropertyValue(TAG_PREFIX + "SCAN.MAX_MESSAGES"), 0); }
        }

        public string Wsdl
        {
            get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "WSDL"), ""); }
        }

        public bool SaveNamespace
        {
            get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SAVE.NAMESPACE"), true); }
        }
    }
}
