// Stand-in for the message bus host's channel types (namespaces Allabex.RemoteMessaging.Services,
// .Services.Channels, .Services.Logging, .Services.Config): channel description and settings, the
// runtime base an add-in's channel derives from, and the receiver base. Written from the add-ins'
// calls; the data calls go to the stand-in host's message store through ChannelHostBase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.RemoteMessaging.Services
{
    public interface IMessageService
    {
        ILogger Logger { get; }
        Channels.ChannelManager ChannelManager { get; }
        ServiceConfig Config { get; }
        ServiceInfo GetInfo();
    }

    [Serializable]
    public class ServiceConfig
    {
        public string TempDir { get; set; }
    }

    [Serializable]
    public class ServiceInfo
    {
        public WebProxySettings WebProxySettings { get; set; } = new WebProxySettings();
    }

    [Serializable]
    public class WebProxySettings
    {
        public string Address { get; set; }
        public bool BypassOnLocal { get; set; }

        /// <summary>The proxy to use, or null when no address is set.</summary>
        public WebProxy CreateWebProxy() => string.IsNullOrEmpty(Address) ? null : new WebProxy(Address, BypassOnLocal);
    }

    public static class ServiceEnvironment
    {
        public static bool Expect100Continue
        {
            get => ServicePointManager.Expect100Continue;
            set => ServicePointManager.Expect100Continue = value;
        }
    }

    public interface IVersion
    {
        Version GetVersion();
        DateTime GetDate();
    }

    public interface ISidServiceVersion : IVersion
    {
        string Version { get; }
    }
}

namespace Allabex.RemoteMessaging.Services.Config
{
    public class ConfigException : Exception
    {
        public ConfigException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Allabex.RemoteMessaging.Services.Logging
{
    public interface ILogger
    {
        void LogTrace(string text);
        void LogInfo(string text);
        void LogError(ExceptionWrapper error);
    }

    /// <summary>An exception as the log and the message store keep it.</summary>
    [Serializable]
    public class ExceptionWrapper
    {
        public ExceptionWrapper(Exception ex)
        {
            Message = ex.Message;
            Text = ex.ToString();
        }

        public string Message { get; }
        public string Text { get; }

        public override string ToString() => Text;
    }
}

namespace Allabex.RemoteMessaging.Services.Channels
{
    public static class ChannelConstants
    {
        public const string CHANNEL_SMEV3_PROD = "SMEV3PROD";
    }

    [Serializable]
    public class ChannelProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class MessageSettings
    {
        public TimeSpan ScanInterval { get; set; } = TimeSpan.FromSeconds(10);
        public int ScanPortion { get; set; } = 10;
    }

    [Serializable]
    public class ChannelSettings
    {
        public string LogLevel { get; set; } = "INFO";
    }

    /// <summary>A hosted channel as the host's settings describe it.</summary>
    [Serializable]
    public class ChannelInfo
    {
        public string SID { get; set; }
        public string Type { get; set; }
        public string VirtAddress { get; set; }
        public string RealAddress { get; set; }
        public int Timeout { get; set; }
        public bool Online { get; set; }
        public ChannelSettings Settings { get; set; } = new ChannelSettings();
        public MessageSettings MessageSettings { get; set; } = new MessageSettings();
        public ChannelProperty[] Properties { get; set; } = new ChannelProperty[0];
    }

    public class ChannelSettingsException : Exception
    {
        public ChannelSettingsException(string message, string propertyName) : base(message) { PropertyName = propertyName; }
        public string PropertyName { get; }
    }

    /// <summary>Base of an add-in's typed view over its channel properties.</summary>
    public abstract class ChannelSettingsBase
    {
        readonly ChannelProperty[] properties;

        protected ChannelSettingsBase() : this("", Enumerable.Empty<ChannelProperty>()) { }

        protected ChannelSettingsBase(string prefix, IEnumerable<ChannelProperty> properties)
        {
            Prefix = prefix;
            this.properties = (properties ?? Enumerable.Empty<ChannelProperty>()).ToArray();
        }

        public string Prefix { get; }

        /// <summary>The value of the named property, or null when the channel has none.</summary>
        public string PropertyValue(string name) =>
            properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>Names a channel type and the runtime type that serves it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ChannelDescriptionAttribute : Attribute
    {
        public ChannelDescriptionAttribute(string type, string serviceTypeName)
        {
            Type = type;
            ServiceTypeName = serviceTypeName;
        }

        public ChannelDescriptionAttribute(string type, Type runtimeType) : this(type, runtimeType.AssemblyQualifiedName) { }

        public string Type { get; }
        public string ServiceTypeName { get; }
        public string RealAddress { get; set; }
        public int Timeout { get; set; }
        public string IconName { get; set; }
        public bool AllowMultipleInstances { get; set; }
        public bool IsolatedDomain { get; set; }
        public string Comment { get; set; }
        public string Properties { get; set; }
    }

    /// <summary>
    /// What the host gives a channel runtime: its description, and the data and routing calls of
    /// the bus. The stand-in host's ChannelHost implements it.
    /// </summary>
    public abstract class ChannelHostBase : MarshalByRefObject
    {
        public abstract ChannelInfo Info { get; }
        public abstract int SaveMessage(Message msg);
        public abstract Message FindMessage(int link);
        public abstract int SaveMessageContent(MessageContent content);
        public abstract MessageContent FindMessageContent(int link);
        public abstract void DeleteMessageContent(int link);
        /// <summary>Hands a stored message on to the channel it is addressed to; gives the link of the reply, if any.</summary>
        public abstract int? SendMessage(int link);
        public abstract void SetError(string error);
        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The data calls of a channel runtime.</summary>
    public interface IChannelRuntime
    {
        void SaveMessage(Message msg, ReliableToken token);
        Message GetMessage(int link);
        Message GetMessage(int link, ReliableToken token);
        bool TryConnect(out Exception error);
        void CheckState();
        void Repair();
        void Close();
    }

    /// <summary>Finds the channels the bus hosts.</summary>
    public class ChannelManager : MarshalByRefObject
    {
        readonly Func<string, IChannelRuntime> find;

        public ChannelManager(Func<string, IChannelRuntime> find) { this.find = find; }

        public IChannelRuntime FindChannel(string virtAddress) => find(virtAddress);

        public IChannelRuntime GetChannel(string virtAddress) =>
            find(virtAddress) ?? throw new ArgumentException($"Канал '{virtAddress}' не найден", nameof(virtAddress));

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>Schema of the channel's own database; the stand-in store needs none.</summary>
    public class ChannelDatabase
    {
        public void ValidateSchema() { }
        public void CreateOrUpdateSchema() { }
    }

    /// <summary>
    /// Base of a channel runtime: an add-in's channel derives from it, the host opens it and hands
    /// it the messages addressed to the channel.
    /// </summary>
    public abstract class WebappRutimeBase : MarshalByRefObject, IChannelRuntime, ILogger, IDisposable
    {
        readonly ChannelHostBase host;
        readonly List<KeyValuePair<CancelToken.CancelEvent, ReliableToken>> tokens = new List<KeyValuePair<CancelToken.CancelEvent, ReliableToken>>();

        protected WebappRutimeBase(IMessageService service, ChannelHostBase host)
        {
            MessageService = service;
            this.host = host;
            Info = host.Info;
            ChannelSettings = Info.Settings;
        }

        public IMessageService MessageService { get; }
        public ChannelInfo Info { get; }
        public ChannelSettings ChannelSettings { get; }
        public string VirtAddress => Info.VirtAddress;
        public bool IsOpened { get; set; }
        public IChannelRuntime THIS => this;
        public ChannelDatabase Database { get; } = new ChannelDatabase();
        public MessageDataAdapter MessageDataAdapter { get; } = new MessageDataAdapter();

        public ChannelInfo GetInfo() => Info;

        public ReliableToken GetReliableToken(CancelToken.CancelEvent cancelEvent)
        {
            var token = new ReliableToken();
            lock (tokens) tokens.Add(new KeyValuePair<CancelToken.CancelEvent, ReliableToken>(cancelEvent, token));
            return token;
        }

        void CancelTokens(CancelToken.CancelEvent cancelEvent)
        {
            List<ReliableToken> due;
            lock (tokens) due = tokens.Where(t => t.Key <= cancelEvent).Select(t => t.Value).ToList();
            due.ForEach(t => t.Cancel());
        }

        public virtual void Open() { }
        public virtual void Run() { }
        protected virtual void OnStopping() { }
        protected virtual void OnClosing() { }
        public virtual void Ping() { }
        public virtual bool TryConnect(out Exception error) { error = null; return true; }
        public virtual void CheckState() { }
        public virtual void Repair() { }

        /// <summary>Handles a message addressed to the channel; gives the reply or null.</summary>
        protected virtual Message ReceiveMessage(Message msg, ReliableToken reliable) => null;

        /// <summary>The host's entry to ReceiveMessage.</summary>
        public Message Receive(Message msg, ReliableToken reliable) => ReceiveMessage(msg, reliable);

        public void Close()
        {
            OnStopping();
            CancelTokens(CancelToken.CancelEvent.Closing);
            OnClosing();
            IsOpened = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing) CancelTokens(CancelToken.CancelEvent.Disposing);
        }

        public void LogTrace(string text)
        {
            if ("TRACE".Equals(ChannelSettings.LogLevel, StringComparison.OrdinalIgnoreCase))
                MessageService.Logger.LogTrace($"[{VirtAddress}] {text}");
        }

        public void LogInfo(string text) => MessageService.Logger.LogInfo($"[{VirtAddress}] {text}");

        public void LogError(ExceptionWrapper error) => MessageService.Logger.LogError(error);

        public void LogError(Exception ex) => LogError(new ExceptionWrapper(ex));

        public void SetError(ExceptionWrapper error)
        {
            LogError(error);
            host.SetError(error?.Message);
        }

        public void SetError(Exception ex) => SetError(new ExceptionWrapper(ex));

        public void SaveMessage(Message msg) => msg.LINK = host.SaveMessage(msg);

        public void SaveMessage(Message msg, ReliableToken token) => SaveMessage(msg);

        public Message FindMessage(int link) => host.FindMessage(link);

        public Message GetMessage(int link) => FindMessage(link) ?? throw new MessageException($"Сообщение #{link} не найдено");

        public Message GetMessage(int link, ReliableToken token) => GetMessage(link);

        public int? SendMessage(int link, ReliableToken token) => host.SendMessage(link);

        public MessageContent GetMessageContent(int link, ReliableToken token) =>
            host.FindMessageContent(link) ?? throw new MessageContentException($"Контент #{link} не найден");

        public void SaveMessageContent(MessageContent content, ReliableToken token) => content.LINK = host.SaveMessageContent(content);

        public void DeleteMessageContent(int link, ReliableToken token) => host.DeleteMessageContent(link);

        public override object InitializeLifetimeService() => null;

        /// <summary>The channel's text: its virtual address.</summary>
        public override string ToString() => VirtAddress;
    }

    /// <summary>Base of an add-in's handler of the messages its channel receives.</summary>
    public abstract class MessageReceiverBase<T> where T : WebappRutimeBase
    {
        protected MessageReceiverBase(T channel) { Channel = channel; }

        public T Channel { get; }

        public abstract Message ReceiveMessage(Message msg, ReliableToken reliable);

        /// <summary>Fills the header of a reply sent from this channel.</summary>
        public void PrepareResponseMessage(Message response, ReliableToken reliable)
        {
            response.From = Channel.VirtAddress;
            response.Channel = Channel.VirtAddress;
            response.Direction = "IN";
            response.Class = "RESPONSE";
            response.SetStatus(MessageStatus.NEW.Value);
        }

        /// <summary>Marks the reply as the answer to the request.</summary>
        public void CorrelateMessages(Message request, Message response)
        {
            response.CorrLINK = request.LINK;
            response.CorrGUID = request.GUID;
        }

        public void LogTrace(string text) => Channel.LogTrace(text);

        public void LogError(Exception ex) => Channel.LogError(ex);
    }
}
