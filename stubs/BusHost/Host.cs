// Stand-in for the message bus host program: an in-memory message store, the host's log file,
// the message service and channel host handed to each channel runtime, and the bus that routes a
// message to the hosted channel it is addressed to or writes it to the out folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.RemoteMessaging.Host
{
    /// <summary>Messages and contents by link; every read gives a copy.</summary>
    public class MessageStore : MarshalByRefObject
    {
        readonly Dictionary<int, Message> messages = new Dictionary<int, Message>();
        readonly Dictionary<int, MessageContent> contents = new Dictionary<int, MessageContent>();
        int lastLink;

        /// <summary>The header rows the channels' message queries read, when the host keeps them.</summary>
        public MessageDatabase Database { get; set; }

        public int SaveMessage(Message msg)
        {
            lock (this)
            {
                if (msg.LINK == 0) msg.LINK = ++lastLink;
                var copy = Copy(msg);
                copy.Contents = new MessageContentInfo[0];
                foreach (var p in copy.Properties) p.MsgLINK = copy.LINK;
                messages[copy.LINK] = copy;
                Database?.Save(copy);
                return copy.LINK;
            }
        }

        public Message FindMessage(int link)
        {
            lock (this)
            {
                if (!messages.TryGetValue(link, out var stored)) return null;
                var msg = Copy(stored);
                msg.Contents = contents.Values.Where(c => c.MsgLINK == link).OrderBy(c => c.LINK)
                    .Select(c => new MessageContentInfo { LINK = c.LINK, Name = c.Name, Type = c.Type, Length = c.Length, Comment = c.Comment })
                    .ToArray();
                return msg;
            }
        }

        public int SaveMessageContent(MessageContent content)
        {
            lock (this)
            {
                if (!messages.ContainsKey(content.MsgLINK)) throw new MessageException($"Сообщение #{content.MsgLINK} не найдено");
                if (content.LINK == 0) content.LINK = ++lastLink;
                contents[content.LINK] = Copy(content);
                return content.LINK;
            }
        }

        public MessageContent FindMessageContent(int link)
        {
            lock (this) return contents.TryGetValue(link, out var c) ? Copy(c) : null;
        }

        public void DeleteMessageContent(int link)
        {
            lock (this)
                if (!contents.Remove(link)) throw new MessageContentException($"Контент #{link} не найден");
        }

        static T Copy<T>(T value)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The host's log: lines with time and level, appended to a file and shown on the console.</summary>
    public class HostLog : MarshalByRefObject, ILogger
    {
        readonly string path;

        public HostLog(string path) { this.path = path; }

        void Write(string level, string text)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}";
            lock (this)
            {
                File.AppendAllText(path, line + Environment.NewLine);
                Console.WriteLine(line);
            }
        }

        public void LogTrace(string text) => Write("TRACE", text);
        public void LogInfo(string text) => Write("INFO ", text);
        public void LogError(ExceptionWrapper error) => Write("ERROR", error?.Text);
        public override object InitializeLifetimeService() => null;
    }

    public class MessageService : MarshalByRefObject, IMessageService
    {
        readonly ServiceInfo info;

        public MessageService(ILogger logger, ChannelManager channels, ServiceConfig config, ServiceInfo info)
        {
            Logger = logger;
            ChannelManager = channels;
            Config = config;
            this.info = info;
        }

        public ILogger Logger { get; }
        public ChannelManager ChannelManager { get; }
        public ServiceConfig Config { get; }
        public ServiceInfo GetInfo() => info;
        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The host side of one hosted channel: its description and the bus's data and routing calls.</summary>
    public class ChannelHost : ChannelHostBase
    {
        readonly MessageStore store;
        readonly Func<int, int?> send;
        readonly ILogger log;

        public ChannelHost(ChannelInfo info, MessageStore store, Func<int, int?> send, ILogger log)
        {
            Info = info;
            this.store = store;
            this.send = send;
            this.log = log;
        }

        public override ChannelInfo Info { get; }
        public override int SaveMessage(Message msg) => store.SaveMessage(msg);
        public override Message FindMessage(int link) => store.FindMessage(link);
        public override int SaveMessageContent(MessageContent content) => store.SaveMessageContent(content);
        public override MessageContent FindMessageContent(int link) => store.FindMessageContent(link);
        public override void DeleteMessageContent(int link) => store.DeleteMessageContent(link);
        public override int? SendMessage(int link) => send(link);
        public override void SetError(string error) => log.LogInfo($"[{Info.VirtAddress}] Канал в ошибке: {error}");
    }

    /// <summary>Message files: a message with its properties and contents as XML.</summary>
    public static class MessageFile
    {
        public static Message Read(string path, MessageStore store)
        {
            var root = XElement.Load(path);
            var msg = new Message
            {
                Direction = (string)root.Attribute("direction") ?? "OUT",
                Class = (string)root.Attribute("class"),
                Type = (string)root.Attribute("type"),
                Name = (string)root.Attribute("name"),
                Subject = (string)root.Attribute("subject"),
                From = (string)root.Attribute("from"),
                To = (string)root.Attribute("to"),
            };
            store.SaveMessage(msg);
            foreach (var p in root.Elements("property"))
                msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = (string)p.Attribute("name"), Value = (string)p.Attribute("value") });
            store.SaveMessage(msg);
            foreach (var c in root.Elements("content"))
            {
                var content = new MessageContent(msg.LINK) { Name = (string)c.Attribute("name"), Type = (string)c.Attribute("type"), Value = new StringReader(c.Value) };
                content.Length = c.Value.Length;
                store.SaveMessageContent(content);
            }
            return store.FindMessage(msg.LINK);
        }

        public static void Write(string dir, Message msg, MessageStore store)
        {
            var root = new XElement("message",
                new XAttribute("link", msg.LINK), new XAttribute("guid", msg.GUID),
                Attr("corrLink", msg.CorrLINK), Attr("direction", msg.Direction), Attr("class", msg.Class), Attr("type", msg.Type),
                Attr("name", msg.Name), Attr("subject", msg.Subject), Attr("from", msg.From), Attr("to", msg.To),
                Attr("status", msg.Status?.Value), Attr("statusInfo", msg.Status?.Info),
                msg.Properties.Select(p => new XElement("property", Attr("name", p.Name), Attr("value", p.Value))),
                msg.Contents.Select(c => new XElement("content", Attr("name", c.Name), Attr("type", c.Type), new XCData(store.FindMessageContent(c.LINK).Value.ReadToEnd()))));
            Directory.CreateDirectory(dir);
            root.Save(Path.Combine(dir, $"{msg.LINK}.xml"));
        }

        static XAttribute Attr(string name, object value) => value == null ? null : new XAttribute(name, value);
    }

    /// <summary>Routes messages: to the hosted channel named by To, else to the out folder.</summary>
    public class Bus
    {
        readonly Dictionary<string, ChannelDomain> channels = new Dictionary<string, ChannelDomain>(StringComparer.OrdinalIgnoreCase);

        public Bus(MessageStore store, ILogger log, string outbox)
        {
            Store = store;
            Log = log;
            Outbox = outbox;
        }

        public MessageStore Store { get; }
        public ILogger Log { get; }
        public string Outbox { get; }
        public IEnumerable<ChannelDomain> Channels => channels.Values;

        /// <summary>Where a message with no To goes, by its Subject (the settings' route elements).</summary>
        public Dictionary<string, string> Routes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string virtAddress, ChannelDomain channel) => channels[virtAddress] = channel;

        public IChannelRuntime FindChannel(string virtAddress) => channels.TryGetValue(virtAddress ?? "", out var c) ? c.Runtime : null;

        /// <summary>Delivers a stored message; gives the link of the reply of the channel that took it, if any.</summary>
        public int? Send(int link)
        {
            var msg = Store.FindMessage(link);
            if (string.IsNullOrEmpty(msg.To) && Routes.TryGetValue(msg.Subject ?? "", out var to))
            {
                msg.To = to;
                Store.SaveMessage(msg);
            }
            if (!channels.TryGetValue(msg.To ?? "", out var channel))
            {
                MessageFile.Write(Outbox, msg, Store);
                Log.LogInfo($"Сообщение {msg} записано в {Outbox}");
                return null;
            }
            Log.LogInfo($"Сообщение {msg} передано каналу '{msg.To}'");
            var replyLink = channel.Receive(link);
            msg = Store.FindMessage(link);
            if (msg.Status.Value == MessageStatus.NEW.Value)
                msg.SetStatus(replyLink == null ? MessageStatus.DELIVERED.Value : MessageStatus.COMPLETED.Value);
            Store.SaveMessage(msg);
            MessageFile.Write(Outbox, msg, Store);
            if (replyLink != null) Send(replyLink.Value);
            return replyLink;
        }
    }
}
