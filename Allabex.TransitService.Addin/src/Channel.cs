/*
 * Defines a transit channel add-in that links external HTTP services with a bus channel. The
 * description attribute declares the channel and its settings, and ServiceChannelSettings reads
 * those settings back by their CT. names. Incoming requests reach ServiceRouter through routes
 * that WebApplication registers. RouteRequest checks the block list in GIS-ready mode, then either
 * serves WSDL or shared files through ServiceController or forwards the request through the
 * channel. ChannelHttpAdapter sends outgoing content with a fresh client on each call, but every
 * client shares one cookie container. ServiceVersion derives a version string and a date from the
 * assembly version.
 */
namespace Allabex.TransitService.Addin
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Data;
  using System.Data.Common;
  using System.Reflection;
  using Allabex.RemoteMessaging;
  using Allabex.RemoteMessaging.JsonContracts;
  using Allabex.RemoteMessaging.Services;
  using Allabex.RemoteMessaging.Services.Channels;
  using System.Net;
  using Allabex.RemoteMessaging.Services.Web;
  using System.Web;
  using System.Web.Mvc;
  using System.Web.Routing;
  using Allabex.RemoteMessaging.Crypto;
  using Allabex.RemoteMessaging.Lib;
  using Allabex.RemoteMessaging.Lib.Reflection;
  using System.Security.Cryptography.X509Certificates;
  using System.Security.Cryptography;
  using System.IO;
  using System.Net.Security;
  using System.Text;
  using System.Xml.Xsl;
  using Allabex.RemoteMessaging.Lib.Collections;
  using System.Threading;
  using System.Web.SessionState;
  using Allabex.RemoteMessaging.Adapters;
  using Allabex.RemoteMessaging.Services.Configuration;
  using System.Xml.Schema;

  /// <summary>
  /// The Properties string joins the shared DEFAULT_PROPERTIES list with the MSGBOX entries into
  /// one bracketed array. A property added to ServiceChannelSettings therefore needs an entry in
  /// DEFAULT_PROPERTIES, or it falls back to its parser default.
  /// </summary>
  [Serializable]
  [ChannelDescription("TransitService", "Allabex.TransitService.Addin.ServiceChannel, Allabex.TransitService.Addin",
    RealAddress = "http://{host:port}/{Path}",
    Timeout = 90, IsolatedDomain = true, IconName = "channeltransit.png", AllowMultipleInstances = true,
    Comment = "Транзит между внешними сервисами и каналом шины",
    Properties = "[" + ServiceChannelSettings.DEFAULT_PROPERTIES + ", " +
      "{ Name: 'MSGBOX.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать внешнюю БД сообщений' }, " +
      "{ Name: 'MSGBOX.TIMEOUT', Type: 'Time', Value: '00:00:00', DefaultValue: '00:00:00', Format: '{чч:мм:сс}', Comment: 'Таймаут выполнения' }, " +
      "{ Name: 'MSGBOX.SCHEMA', Type: 'String', Value: 'dbo', DefaultValue: 'dbo', Comment: 'Имя схемы БД' }, " +
      "{ Name: 'MSGBOX.PROVIDER', Type: 'Enum', Value: 'MSSQL', Format: '[MSSQL | ORACLE | MYSQL | SQLITE | POSTGRESQL]', Comment: 'Тип БД' }, " +
      "{ Name: 'MSGBOX.CONNECTION', Type: 'String', Value: 'Data Source={server\\instance}; Initial Catalog={database}; User ID={user}; Password={password}', Comment: 'Строка подключения к БД' }]")]
  public class ServiceChannelDescription
  {
  }

  public sealed class ServiceVersion : ISidServiceVersion
  {
    /// <summary>
    /// Backing field for Version. It is set once, in the private constructor.
    /// </summary>
    private string BVersion;

    /// <summary>
    /// Keeps only major.minor.build from the assembly version and drops the revision. For example,
    /// assembly version 3.4.1234.7 gives "3.4.1234".
    /// </summary>
    private ServiceVersion()
    {
      var assembly = GetType().Assembly;
      var assemblyVersion = assembly.GetName().Version;
      Version = string.Format("{0}.{1}.{2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
    }

    public string Version
    {
      get { return BVersion; }
      private set { BVersion = value; }
    }

    /// <summary>
    /// Reads from a fresh Current instance, not from this one. Any text from " (" onward is cut off
    /// before parsing. For "3.4.1234" the result is a Version whose Build is 1234.
    /// </summary>
    public Version GetVersion()
    {
      var str = Current.Version;
      var ix = str.IndexOf(" (");
      if (ix > -1)
        str = str.Substring(0, ix);
      return new Version(str);
    }

    /// <summary>
    /// Treats the build number as a count of days after a fixed base date. A build of 1234 gives
    /// the base date plus 1234 days.
    /// </summary>
    public DateTime GetDate()
    {
      var vers = GetVersion();
      var days = TimeSpan.FromDays(vers.Build);
      return new DateTime(2000, 1, 1) + days;
    }

    /// <summary>
    /// The constructor is private, so this is the only way to get an instance. Each read builds a
    /// new object from the assembly metadata.
    /// </summary>
    public static ServiceVersion Current
    {
      get
      {
        return new ServiceVersion();
      }
    }
  }

  /// <summary>
  /// Sends content to an external service URL and probes it with GET requests. Settings are copied
  /// into a new client on each call; only the cookie container lives for the adapter's lifetime.
  /// </summary>
  public class ChannelHttpAdapter : IDisposable
  {
    /// <summary>
    /// Client used by OpenConnection. It copies the response's charset, numeric status code and
    /// status description into its headers under Sys_ names. Callers that read ResponseHeaders, as
    /// SendMessage does, can then see them.
    /// </summary>
    public class ExHttpClient : HttpClient
    {

      protected override WebRequest GetWebRequest(Uri address)
      {
        // The cast requires the base client to create HttpWebRequest objects.
        var request = (HttpWebRequest)base.GetWebRequest(address);
        return request;
      }

      protected override WebResponse GetWebResponse(WebRequest request)
      {
        var response = (HttpWebResponse)base.GetWebResponse(request);
        // Null is passed through unchanged; headers are added only when a response exists.
        if (response != null)
        {
          response.Headers.Add("Sys_CharacterSet", response.CharacterSet);
          response.Headers.Add("Sys_StatusCode", ((int)response.StatusCode).ToString());
          response.Headers.Add("Sys_StatusDescription", response.StatusDescription);
        }
        return response;
      }
    }

    /// <summary>
    /// Shared by every client that OpenConnection creates, so cookies from one response are sent
    /// with later requests. Dispose sets it to null.
    /// </summary>
    private CookieContainer cookieContainer;

    /// <summary>
    /// Takes the default timeout from a throwaway client, so Timeout starts at the library default
    /// instead of zero.
    /// </summary>
    public ChannelHttpAdapter()
    {
      cookieContainer = new CookieContainer();
      using (var wc = new HttpClient())
      {
        Timeout = wc.Timeout;
      }
    }

    public ChannelHttpAdapter(string serviceUrl)
      : this()
    {
      // Null and empty URLs are rejected here. A malformed URL makes the Uri constructor throw
      // instead.
      if (string.IsNullOrEmpty(serviceUrl))
        throw new ArgumentException("Не указан Url сервиса.", "serviceUrl");
      Url = new Uri(serviceUrl);
    }

    private Uri BUrl;
    public Uri Url
    {
      get { return BUrl; }
      set { BUrl = value; }
    }

    private IWebProxy BWebProxy;
    public IWebProxy WebProxy
    {
      get { return BWebProxy; }
      set { BWebProxy = value; }
    }

    private int BTimeout;
    public int Timeout
    {
      get { return BTimeout; }
      set { BTimeout = value; }
    }

    private string BCheckUrl;
    public string CheckUrl
    {
      get { return BCheckUrl; }
      set { BCheckUrl = value; }
    }

    /// <summary>
    /// With empty or null content this issues DownloadString, otherwise UploadString with the
    /// content as the body. On success, inOutHeaders is replaced by the response headers, including
    /// the Sys_ entries. On a WebException the method returns the exception text as the result and
    /// leaves inOutHeaders as the caller passed it.
    /// </summary>
    public string SendMessage(string content, ref NameValueCollection inOutHeaders, Uri replaceUrl = null, NameValueCollection query = null)
    {
      string result = "";

      try
      {
        using (var wc = OpenConnection())
        {
          wc.QueryString.Clear();
          // Caller headers go onto the request first; the fixed ContentType is set after them.
          if (inOutHeaders != null)
            wc.Headers.Add(inOutHeaders);

          wc.ContentType = "text/xml; charset=utf-8";
          // replaceUrl, when given, overrides Url for this call only; the query string is added to
          // whichever URL is used.
          var queryUrl = replaceUrl ?? Url;
          if(query != null && query.HasKeys())
          {
            wc.QueryString.Add(query);
          }

          result = string.IsNullOrEmpty(content)
            ? wc.DownloadString(queryUrl)
            : wc.UploadString(queryUrl, content);

          inOutHeaders = wc.ResponseHeaders;
        }
      }
      catch (WebException ex)
      {
        result = ex.ToString(); // отдаем шиптелу подробности ошибки
      }
      return result;
    }

    public string CheckService()
    {
      Uri uri;
      if (!string.IsNullOrEmpty(CheckUrl) && Uri.TryCreate(CheckUrl, UriKind.RelativeOrAbsolute, out uri))
      {
        if (!uri.IsAbsoluteUri)
          Uri.TryCreate(Url, uri, out uri);
      }
      else uri = Url;
      try
      {
        using (var wc = OpenConnection())
        {
          // Unlike SendMessage, a WebException here propagates to the caller, wrapped in the
          // messaging library's HttpException.
          return wc.DownloadString(uri);
        }
      }
      catch (WebException ex)
      {
        throw new Allabex.RemoteMessaging.Adapters.HttpException(ex);
      }
    }

    public override string ToString()
    {
      return Url.ToString();
    }

    /// <summary>
    /// Returns a new client that the caller owns and must dispose; both public callers wrap it in
    /// using. Proxy, timeout and cookies are read from the adapter at the moment of the call.
    /// </summary>
    private HttpClient OpenConnection()
    {

      var httpClient = new ExHttpClient();
      {
        httpClient.Proxy = WebProxy;
        httpClient.Timeout = Timeout;
        httpClient.Encoding = Encoding.UTF8;
        httpClient.CookieContainer = cookieContainer;
        httpClient.AllowRedirect = true;
        httpClient.Expect100Continue = false;

      }
      return httpClient;
    }

    public static string ConvertEncoding(string text, Encoding fromEncoding, Encoding toEncoding)
    {
      // Encodes the text with fromEncoding, converts the bytes, then decodes them with toEncoding.
      // Characters that toEncoding cannot represent are handled by its fallback.
      return toEncoding.GetString(Encoding.Convert(fromEncoding, toEncoding, fromEncoding.GetBytes(text)));
    }

    /// <summary>
    /// Makes repeated Dispose calls, and the finalizer after Dispose, do nothing.
    /// </summary>
    private bool disposed = false;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposed)
        return;
      // Managed references are released only on an explicit Dispose, not from the finalizer.
      if (disposing)
      {
        // Free any other managed objects here.
        cookieContainer = null;
      }
      disposed = true;
    }

    /// <summary>
    /// Finalizer path; it only marks the adapter as disposed.
    /// </summary>
    ~ChannelHttpAdapter()
    {
      Dispose(false);
    }
  }

  /// <summary>
  /// Handles requests for this channel's routes. The base class provides Channel, SID,
  /// FinishRequest and the logging helpers.
  /// </summary>
  public sealed class ServiceRouter : ServiceRouterBase<ServiceChannel>
  {
    public static void RegisterEndpoints(RouteCollection routes)
    {
      if (routes == null)
        throw new ArgumentNullException("routes");

      string controllerName = ServiceController.ControllerName;
      // The literal placeholder is replaced by the SID value, so the route is "service.ashx/" +
      // SID + "/{Action}/{Id}". Id is optional, and controller and action fall back to
      // ServiceController's defaults.
      string url = "service.ashx/SID{#}".Replace("SID{#}", SID) + "/{Action}/{Id}";

      object defaults = new { controller = ServiceController.ControllerName, action = ServiceController.DefaultActionName, id = UrlParameter.Optional };
      string[] namespaces = new[] { typeof(ServiceController).Namespace };
      routes.MapRoute(controllerName, url, defaults, namespaces);
    }

    /// <summary>
    /// The order matters. Blocked addresses are refused before anything is logged or processed.
    /// WSDL and share requests are served locally. Everything else is forwarded through the
    /// channel, but only when the channel is not in its HTTP mode.
    /// </summary>
    protected override void RouteRequest(HttpContext httpContext)
    {
      if (httpContext == null)
        throw new ArgumentNullException("httpContext");

      try
      {
        // проверка блокировки
        if (Channel.Settings.GisReady && Channel.CheckBlockList(httpContext.Request.UserHostAddress, true))
        {
          FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.Forbidden, Channel.ResponseWrite(httpContext, "Превышено количество попыток подключения, сообщите администратору", null, false, "403")));
          return;
        }

        LogTrace(string.Format("Входящий запрос от {0} содержимое: {1}{2}", httpContext.Request.UserHostAddress, System.Environment.NewLine, httpContext.Request.GetInfo()));

        // либо показать вебсервис
        if (httpContext.Request.IsWsdlRequest() 
          || (Channel.Settings.ShareEnabled && httpContext.Request.QueryString.HasKey("name")))
        {
          // Handles WSDL requests, and requests with a "name" query key when sharing is enabled,
          // then stops before forwarding.
          IHttpHandler handler = new ServiceController();
          handler.ProcessRequest(httpContext);
          return;
        }

        // либо пересылаем
        if (!Channel.IsHttp)
          Channel.ProcessHttpRequest(httpContext); // пересылка через канал к шине
      }
      catch (ObjectDisposedException)
      {
        // An ObjectDisposedException while routing is reported as a 403 with a fixed message, not
        // as a server error.
        var msg = "Подключение произведено некорректно";
        LogError(new Exception(msg));
        FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.Forbidden, Channel.ResponseWrite(httpContext, msg, null, false, "403")));
      }
      catch (Exception ex)
      {
        LogError(ex);
        // Any other exception is logged and returned as a 500 whose body is the full exception
        // text.
        FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.InternalServerError, ex.ToString()));
      }
    }
  }

  public class WebApplication : ServiceApplicationBase
  {
    protected override void RegisterRoutes(RouteCollection routes)
    {
      // Base routes are registered before this channel's endpoint.
      base.RegisterRoutes(routes);
      ServiceRouter.RegisterEndpoints(routes);
    }
  }

  [Serializable]
  public sealed class ServiceChannelSettings : ChannelSettingsBase
  {
    /// <summary>
    /// Passed to the base class as the tag prefix for this channel's property names.
    /// </summary>
    public const string TAG_PREFIX = "CT.";
    /// <summary>
    /// A JSON-like list of property descriptors that ServiceChannelDescription splices into its
    /// Properties attribute. Each Name here is what a getter below passes to PropertyValue. A Value
    /// in this list and the fallback in the getter are separate defaults.
    /// </summary>
    public const string DEFAULT_PROPERTIES = "{ Name: 'CT.ALL_ATTR', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Сохранять все HTTP-заголовки' }, { Name: 'CT.SUBJECT', Type: 'String', DefaultValue: 'CH_TS_REQUEST', Comment: 'Тема сообщения в канале' }, { Name: 'CT.NAME', Type: 'String', Comment: 'Имя сообщения в канале' }, { Name: 'CT.PROPERTY_NAME', Type: 'String', Comment: 'Наименование дополнительного свойства' }, { Name: 'CT.PROPERTY_VALUE', Type: 'String', Comment: 'Значение дополнительного свойства' }," +
      "{ Name: 'CT.WSDL.ENABLED', Type: 'Bool', Value: 'No', DafaultValue: 'No', Format: 'Yes | No', Comment: 'Показывать Wsdl' }, { Name: 'CT.WSDL.FILE', Type: 'String', Value: 'webservice.wsdl', Comment: 'Wsdl файл' }," +
      "{ Name: 'CT.SHARE.ENABLED', Type: 'Bool', Value: 'No', DafaultValue: 'No', Format: 'Yes | No', Comment: 'Разрешить доступ к папке для отдачи файлов' }," +
      // параметры для проверки подписи сообщений
      "{ Name: 'CT.CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx}', Comment: 'Серийный номер сертификата в хранилище My\\LocalMachine' }, { Name: 'CT.SIGN_CHECK.ENABLED', Type: 'Bool', Value: 'No', DafaultValue: 'No', Format: 'Yes | No', Comment: 'Включить проверку подписи элемента (-ов) Signature' }," +
      "{ Name: 'CT.SIGN_CHECK.STATUS.ENABLED', Type: 'Bool', Value: 'No', DafaultValue: 'No', Format: 'Yes | No', Comment: 'Включить забраковку сообщений при нарушении целостности подписи (для настройки CT.SIGN_CHECK.ENABLED = Yes)' }," +
      "{ Name: 'CT.SIGN_CHECK.CHAIN.ENABLED', Type: 'Bool', Value: 'No', DafaultValue: 'No', Format: 'Yes | No', Comment: 'Включить забраковку сообщений при нарушении проверки цепочки сертификатов (для настройки CT.SIGN_CHECK.ENABLED = Yes)' }," +
        "{ Name: 'CT.SIGN_CHECK.CONT_NAME', Type: 'String', Comment: 'Наименование элемента содержащего подписи' }, { Name: 'CT.SIGN_CHECK.CONT_NS', Type: 'String', Comment: 'Пространство имен элемента содержащего подписи' }, " +
      // работа в режиме GIS_READY, прозрачно принимает запросы без необходимости регистрировать оные в шине
      "{ Name: 'CT.GIS_READY.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Включить транзит через базу ГИС в СМЭВ' }, " +
      "{ Name: 'CT.ADDITIONAL.CHANNEL', Type: 'String', Comment: 'Адрес дополнительного канала' }, " +
      // работа с заголовком SOAPAction
      "{ Name: 'CT.SOAP_ACTION.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Добавлять заголовок SOAPAction в http запрос' }, { Name: 'CT.SOAP_ACTION.NAME', Type: 'String', Comment: 'Значение заголовка SOAPAction' }, " +
      // транслитация имени машины в исходящих файлах
      "{ Name: 'CT.REPLACE_OUT_FILE.PATTERN', Type: 'String', Value: '[SERVICE_ADDRESS]', DefaultValue: '[SERVICE_ADDRESS]', Comment: 'Замена указанного шаблона строки на адрес сервиса в исходящих файлах (для xsd и wsdl схем)' }, " +
      // режим отправки запроса с использованием веб-прокси
      "{ Name: 'CT.WEBPROXY.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать прокси сервер для внешних запросов' }, { Name: 'CT.WEBPROXY.LOGIN', Type: 'String', Format: '[{user} | {user@domain} | {domain\\user}]', Comment: 'Имя для подключения к прокси серверу' }, { Name: 'CT.WEBPROXY.PASSWORD', Type: 'String', Comment: 'Пароль для подключения к прокси серверу' }, " +
      // запрос на дополнительный url перед отправкой основного
      "{ Name: 'CT.USE_CHECK_URL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать дополнительный адрес для проверки работоспособности канала' }, { Name: 'CT.CHECK_URL', Type: 'String', Value: '/', Comment: 'Дополнительный адрес для проверки работоспособности канала' }, " +
      // блокировка подключения на на одном ip согласно таймаута при неверном вводе данных
      "{ Name: 'CT.ACCESS.TIMEOUT', Type: 'Int', Value: '600', DefaultValue: '600', Comment: 'Время блокировки (в сек), только для работы в режиме GIS_READY' }, { Name: 'CT.ACCESS.COUNT', Type: 'Int', Value: '5', DefaultValue: '5', Comment: 'Количество попыток подключения, только для работы в режиме GIS_READY' }, " +
      // удаление всех подписей из входящего и выходного контента
      "{ Name: 'CT.SIGN_REMOVE.ENABLED', Type: 'Bool', Value: 'No', Comment: 'Удаление всех подписей (элементы Signature)' }, { Name: 'CT.SIGN_REMOVE.IGNORE_PARENT', Type: 'String', Format: 'Tag1|Namespace1;Prefix:Tag2;Tag3', Comment: 'Родительский элемент, в котором не нужно удалять подписи' }, " +

      // сохранение оригинального контента сообщения в файл        
      "{ Name: 'CT.SAVE_ORIGINAL.ENABLED', Type: 'Bool', Value: 'No', Comment: 'Сохранение копии оригинального контента сообщения в файле request_original.xml (только при наличии изменений, например CT.SIGN_REMOVE.ENABLED=Yes)' }, " +
      // версия СМЭВ3 по умолчанию
      "{ Name: 'CT.GIS_READY.SMEV3.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2]', Comment: 'Версия СМЭВ3, только для работы в режиме GIS_READY' }, " +
      // максимальный размер входящего пакета
      "{ Name: 'CT.MESSAGE.MAX_SIZE', Type: 'Int', Value: '5242880', DefaultValue: '5242880', Comment: 'Максимальный размер входящего пакета (в байтах)' }";

    // forbomden default ctor with no params

    private ServiceChannelSettings()
      : base()
    {
    }

    /// <summary>
    /// Builds settings from the configured property list under the CT. prefix.
    /// </summary>
    public ServiceChannelSettings(IEnumerable<ChannelProperty> properties)
      : base(TAG_PREFIX, properties)
    {
    }

    // channel
    public bool AllAttr { get { return Parser.ParseBool(PropertyValue("CT.ALL_ATTR"), false); } }
    /// <summary>
    /// Each getter re-reads and re-parses its property on every access. When the value is missing
    /// or does not parse, the getter returns the fallback given as its second argument.
    /// </summary>
    public string Subject { get { return Parser.ParseString(PropertyValue("CT.SUBJECT"), string.Empty); } }
    public string Name { get { return Parser.ParseString(PropertyValue("CT.NAME"), string.Empty); } }
    public string PropertyName { get { return Parser.ParseString(PropertyValue("CT.PROPERTY_NAME"), string.Empty); } }
    public string PropertyValue { get { return Parser.ParseString(PropertyValue("CT.PROPERTY_VALUE"), string.Empty); } }

    // wsdl
    public bool WsdlEnabled { get { return Parser.ParseBool(PropertyValue("CT.WSDL.ENABLED"), false); } }
    /// <summary>
    /// Defaults to empty here, although the descriptor list gives webservice.wsdl as the value.
    /// </summary>
    public string WsdlFile { get { return Parser.ParseString(PropertyValue("CT.WSDL.FILE"), string.Empty); } }
    public bool ShareEnabled { get { return Parser.ParseBool(PropertyValue("CT.SHARE.ENABLED"), false); } }

    // sign
    public string CertNumber { get { return Parser.ParseString(PropertyValue("CT.CERT_NUMBER"), string.Empty); } }
    /// <summary>
    /// The name and namespace of the element that holds the signatures checked when SignCheck is
    /// on.
    /// </summary>
    public string SignContainerName { get { return Parser.ParseString(PropertyValue("CT.SIGN_CHECK.CONT_NAME"), string.Empty); } }
    public string SignContainerNs { get { return Parser.ParseString(PropertyValue("CT.SIGN_CHECK.CONT_NS"), string.Empty); } }
    public bool SignCheck { get { return Parser.ParseBool(PropertyValue("CT.SIGN_CHECK.ENABLED"), false); } }
    /// <summary>
    /// Both flags apply only together with SignCheck, as their descriptors state.
    /// </summary>
    public bool SignCheckStatus { get { return Parser.ParseBool(PropertyValue("CT.SIGN_CHECK.STATUS.ENABLED"), false); } }
    public bool SignCheckChain { get { return Parser.ParseBool(PropertyValue("CT.SIGN_CHECK.CHAIN.ENABLED"), false); } }

    // gis_ready
    public bool GisReady { get { return Parser.ParseBool(PropertyValue("CT.GIS_READY.ENABLED"), false); } }
    public string AdditionalChannel { get { return Parser.ParseString(PropertyValue("CT.ADDITIONAL.CHANNEL"), string.Empty); } }

    // soap action
    public bool SoapActionEnabled { get { return Parser.ParseBool(PropertyValue("CT.SOAP_ACTION.ENABLED"), false); } }
    /// <summary>
    /// Header value used when SoapActionEnabled is on.
    /// </summary>
    public string SoapActionName { get { return Parser.ParseString(PropertyValue("CT.SOAP_ACTION.NAME"), string.Empty); } }

    // mustache patterns
    public string ReplaceOutFilePattern { get { return Parser.ParseString(PropertyValue("CT.REPLACE_OUT_FILE.PATTERN"), string.Empty); } }

    // http web proxy
    public bool UseWebProxy { get { return Parser.ParseBool(PropertyValue("CT.WEBPROXY.ENABLED"), false); } }
    /// <summary>
    /// Credentials for the proxy used when UseWebProxy is on.
    /// </summary>
    public string Login { get { return Parser.ParseString(PropertyValue("CT.WEBPROXY.LOGIN"), string.Empty); } }
    public string Password { get { return Parser.ParseString(PropertyValue("CT.WEBPROXY.PASSWORD"), string.Empty); } }

    // check url
    public string CheckUrl { get { return Parser.ParseString(PropertyValue("CT.CHECK_URL"), string.Empty); } }
    public bool UseCheckUrl { get { return Parser.ParseBool(PropertyValue("CT.USE_CHECK_URL"), false); } }

    // access options
    public int AccessTimeout { get { return Parser.ParseInt(PropertyValue("CT.ACCESS.TIMEOUT"), 600); } }
    public int AccessCount { get { return Parser.ParseInt(PropertyValue("CT.ACCESS.COUNT"), 5); } }

    public bool SignRemove { get { return Parser.ParseBool(PropertyValue("CT.SIGN_REMOVE.ENABLED"), defaultValue: false); } }
    /// <summary>
    /// Uses the Tag1|Namespace1;Prefix:Tag2;Tag3 format shown in its descriptor.
    /// </summary>
    public string SignRemoveIgnoreParent { get { return Parser.ParseString(PropertyValue("CT.SIGN_REMOVE.IGNORE_PARENT"), string.Empty); } }

    /// <summary>
    /// The descriptor limits the copy to cases where the content was changed, for example by
    /// SignRemove.
    /// </summary>
    public bool SaveOriginal { get { return Parser.ParseBool(PropertyValue("CT.SAVE_ORIGINAL.ENABLED"), false); } }

    /// <summary>
    /// Falls back to "1.2", matching the descriptor value; the allowed values are 1.1 and 1.2.
    /// </summary>
    public string Smev3Version { get { return Parser.ParseString(PropertyValue("CT.GIS_READY.SMEV3.VERSION"), "1.2"); } }

    /// <summary>
    /// The fallback of 5242880 bytes is 5 × 1024 × 1024, that is 5 MiB, matching the descriptor
    /// default.
    /// </summary>
    public int MessageMaxSize { get { return Parser.ParseInt(PropertyValue("CT.MESSAGE.MAX_SIZE"), 5242880); } }
  }
}
