namespace Allabex.TransitService.Addin
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Threading;
  using System.Web;
  using System.Xml;
  using System.Xml.Linq;
  using Allabex.RemoteMessaging;
  using Allabex.RemoteMessaging.Services;
  using Allabex.RemoteMessaging.Services.Channels;

  /// <summary>
  /// Канал транзита. A channel whose real address is an HTTP(S) URL sends each bus message addressed
  /// to it to that address and gives the service's answer back as the reply; a channel with any
  /// other real address takes the HTTP requests to its route onto the bus and answers each with the
  /// bus's reply.
  /// </summary>
  public sealed class ServiceChannel : WebappRutimeBase
  {
    private const string PrimaryContentName = "{MESSAGE_PRIMARY_CONTENT}";
    private const string OriginalContentName = "request_original.xml";
    private const string ResponseContentName = "response.xml";
    private const string HeaderPrefix = "HttpHeader.";
    private const string SignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

    private sealed class Attempts
    {
      public int Count;
      public DateTime Until;
    }

    private readonly Dictionary<string, Attempts> blockList = new Dictionary<string, Attempts>();
    // Requests sent onto the bus from HTTP, by link, with their answer once it has come.
    private readonly Dictionary<int, Message> answers = new Dictionary<int, Message>();
    private readonly ReliableToken cancelToken;

    public ServiceChannel(IMessageService service, ChannelHostBase channel) : base(service, channel)
    {
      Settings = new ServiceChannelSettings(Info.Properties);
      cancelToken = GetReliableToken(CancelToken.CancelEvent.Disposing);
    }

    /// <summary>
    /// Настройки канала.
    /// </summary>
    public ServiceChannelSettings Settings { get; private set; }

    /// <summary>
    /// True when the real address is an HTTP(S) URL: the channel forwards bus messages there and
    /// does not take HTTP requests onto the bus.
    /// </summary>
    public bool IsHttp
    {
      get
      {
        Uri uri;
        return Uri.TryCreate(Info.RealAddress, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
      }
    }

    public override void Open()
    {
      base.Open();
      IsOpened = true;
    }

    /// <summary>
    /// Tells whether the address is blocked, after registering this attempt when register is set.
    /// Attempts are counted for CT.ACCESS.TIMEOUT seconds from the first; the one after
    /// CT.ACCESS.COUNT of them is refused, and so is every other for CT.ACCESS.TIMEOUT seconds from
    /// the last counted one.
    /// </summary>
    public bool CheckBlockList(string address, bool register)
    {
      lock (blockList)
      {
        var now = DateTime.Now;
        Attempts attempts;
        if (!blockList.TryGetValue(address ?? string.Empty, out attempts) || attempts.Until <= now)
          blockList[address ?? string.Empty] = attempts = new Attempts { Until = now.AddSeconds(Settings.AccessTimeout) };
        if (attempts.Count >= Settings.AccessCount)
          return true;
        if (register && ++attempts.Count == Settings.AccessCount)
          attempts.Until = now.AddSeconds(Settings.AccessTimeout);
        return false;
      }
    }

    /// <summary>
    /// Sets the status code (a number as text, 200 when empty) and the given headers of the answer
    /// and, when write is set, writes the text as its body. Gives the text back, for a caller that
    /// sends it itself.
    /// </summary>
    public string ResponseWrite(HttpContext httpContext, string text, NameValueCollection headers, bool write, string code)
    {
      var response = httpContext.Response;
      response.StatusCode = Parser.ParseInt(code, (int)HttpStatusCode.OK);
      response.ContentEncoding = Encoding.UTF8;
      if (headers != null)
        foreach (string name in headers)
        {
          if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            response.ContentType = headers[name].Split(';')[0];
          else if (!name.StartsWith("Sys_") && !WebHeaderCollection.IsRestricted(name, true)
            && !new[] { "Connection", "Date", "Server" }.Contains(name, StringComparer.OrdinalIgnoreCase))
            response.AppendHeader(name, headers[name]);
        }
      if (write)
        response.Write(text);
      return text;
    }

    /// <summary>
    /// Takes the HTTP request onto the bus as a message from this channel and writes the bus's answer
    /// to it back as the HTTP response.
    /// </summary>
    public void ProcessHttpRequest(HttpContext httpContext)
    {
      var request = httpContext.Request;
      if (request.ContentLength > Settings.MessageMaxSize)
        throw new InvalidOperationException(string.Format("Размер пакета {0} байт превышает допустимый {1} байт", request.ContentLength, Settings.MessageMaxSize));
      string original;
      request.InputStream.Position = 0;
      using (var reader = new StreamReader(request.InputStream, request.ContentEncoding, false, 4096, true))
        original = reader.ReadToEnd();
      var text = Settings.SignRemove ? RemoveSignatures(original) : original;

      var msg = new Message { Name = Settings.Name, Subject = Settings.Subject };
      MessageSender.PrepareSendMessage(this, msg, cancelToken);
      SaveMessage(msg, cancelToken);
      if (!string.IsNullOrEmpty(Settings.PropertyName))
        msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = Settings.PropertyName, Value = Settings.PropertyValue });
      if (Settings.AllAttr)
        foreach (string name in request.Headers)
          msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = HeaderPrefix + name, Value = request.Headers[name] });
      SaveMessage(msg, cancelToken);
      SaveContent(msg.LINK, PrimaryContentName, request.ContentType, text, "Принятый HTTP-запрос");
      if (Settings.SaveOriginal && text != original)
        SaveContent(msg.LINK, OriginalContentName, request.ContentType, original, "Исходный HTTP-запрос");

      Message answer;
      lock (answers)
        answers[msg.LINK] = null;
      try
      {
        SendMessage(msg.LINK, cancelToken);
        answer = WaitAnswer(msg.LINK);
      }
      finally
      {
        lock (answers)
          answers.Remove(msg.LINK);
      }

      var headers = new NameValueCollection();
      foreach (var property in answer.Properties.Where(p => p.Name.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase)))
        headers[property.Name.Substring(HeaderPrefix.Length)] = property.Value;
      var content = answer.Contents.FirstOrDefault();
      var body = content == null ? string.Empty : GetMessageContent(content.LINK, cancelToken).Value.ReadToEnd();
      ResponseWrite(httpContext, Settings.SignRemove ? RemoveSignatures(body) : body, headers, true, headers["Sys_StatusCode"]);
    }

    /// <summary>
    /// Waits up to the channel's timeout for the answer to a request sent onto the bus; fails when
    /// the bus puts the request in error.
    /// </summary>
    private Message WaitAnswer(int link)
    {
      var until = DateTime.Now.AddSeconds(Info.Timeout);
      lock (answers)
        while (answers[link] == null)
        {
          var sent = GetMessage(link);
          if (sent.Status.IsError)
            throw new MessageException(string.Format("Сообщение {0} не доставлено: {1}", sent, sent.Status.Info));
          if (DateTime.Now >= until)
            throw new TimeoutException(string.Format("Нет ответа на сообщение {0} за {1} с", sent, Info.Timeout));
          Monitor.Wait(answers, 1000);
        }
      return answers[link];
    }

    protected override Message ReceiveMessage(Message msg, ReliableToken reliable)
    {
      // Ответ шины на пересланный HTTP-запрос
      lock (answers)
        if (msg.CorrLINK != null && answers.ContainsKey(msg.CorrLINK.Value))
        {
          answers[msg.CorrLINK.Value] = msg;
          Monitor.PulseAll(answers);
          return null;
        }

      var info = msg.FindContent(PrimaryContentName) ?? msg.Contents.FirstOrDefault();
      var content = info == null ? null : GetMessageContent(info.LINK, reliable).Value.ReadToEnd();
      if (content != null && Settings.SignRemove)
        content = RemoveSignatures(content);
      var headers = new NameValueCollection();
      foreach (var property in msg.Properties.Where(p => p.Name.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase)))
      {
        var name = property.Name.Substring(HeaderPrefix.Length);
        if (!name.StartsWith("Sys_") && !WebHeaderCollection.IsRestricted(name))
          headers[name] = property.Value;
      }
      if (Settings.SoapActionEnabled)
        headers["SOAPAction"] = Settings.SoapActionName;

      string result;
      using (var adapter = CreateHttpAdapter())
      {
        if (Settings.UseCheckUrl)
          adapter.CheckService();
        LogTrace(string.Format("Отправка сообщения {0} на {1}", msg, adapter));
        result = adapter.SendMessage(content, ref headers);
      }

      var reply = new Message("IN", "RESPONSE", msg.Type) { Name = msg.Name, Subject = msg.Subject, From = VirtAddress, Channel = VirtAddress, To = msg.From, CorrLINK = msg.LINK, CorrGUID = msg.GUID };
      SaveMessage(reply, reliable);
      foreach (string name in headers)
        reply.AddNewProperty(new MessageProperty(reply.LINK) { Name = HeaderPrefix + name, Value = headers[name] });
      SaveMessage(reply, reliable);
      SaveContent(reply.LINK, ResponseContentName, headers["Content-Type"], Settings.SignRemove ? RemoveSignatures(result) : result, "Ответ сервиса");
      return reply;
    }

    private ChannelHttpAdapter CreateHttpAdapter()
    {
      var adapter = new ChannelHttpAdapter(Info.RealAddress);
      if (Info.Timeout > 0)
        adapter.Timeout = Info.Timeout;
      if (Settings.UseWebProxy)
      {
        // Настройки веб-прокси: адрес из настроек службы, учетные данные канала
        var proxy = MessageService.GetInfo().WebProxySettings.CreateWebProxy();
        if (proxy != null && !string.IsNullOrEmpty(Settings.Login))
        {
          var login = Settings.Login.Split('\\');
          proxy.Credentials = new NetworkCredential(login[login.Length - 1], Settings.Password, login.Length > 1 ? login[0] : string.Empty);
        }
        adapter.WebProxy = proxy;
      }
      if (Settings.UseCheckUrl)
        adapter.CheckUrl = Settings.CheckUrl;
      return adapter;
    }

    private void SaveContent(int msgLink, string name, string type, string text, string comment)
    {
      var content = new MessageContent(msgLink) { Name = name, Type = type, Comment = comment, Length = text.Length, Value = new StringReader(text) };
      SaveMessageContent(content, cancelToken);
    }

    /// <summary>
    /// Removes the Signature elements (XML-DSig) from an XML text, except those under a parent that
    /// CT.SIGN_REMOVE.IGNORE_PARENT names ("Tag|Namespace", "Prefix:Tag" or "Tag", separated by
    /// ";"). Gives the text unchanged when it is not XML or holds no such signature.
    /// </summary>
    private string RemoveSignatures(string text)
    {
      XDocument document;
      try
      {
        document = XDocument.Parse(text, LoadOptions.PreserveWhitespace);
      }
      catch (XmlException)
      {
        return text;
      }
      var ignore = Settings.SignRemoveIgnoreParent.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      var signatures = document.Descendants(XName.Get("Signature", SignatureNamespace))
        .Where(s => !s.Ancestors().Any(parent => ignore.Any(tag => IsElement(parent, tag.Trim())))).ToList();
      if (signatures.Count == 0)
        return text;
      signatures.ForEach(s => s.Remove());
      return document.Declaration + document.ToString(SaveOptions.DisableFormatting);
    }

    private static bool IsElement(XElement element, string tag)
    {
      var parts = tag.Split('|');
      if (parts.Length > 1)
        return element.Name.LocalName == parts[0] && element.Name.NamespaceName == parts[1];
      parts = tag.Split(':');
      if (parts.Length > 1)
        return element.Name.LocalName == parts[1] && element.GetPrefixOfNamespace(element.Name.Namespace) == parts[0];
      return element.Name.LocalName == tag;
    }
  }
}
