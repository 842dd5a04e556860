// Stand-in for the message bus host's message types (namespace Allabex.RemoteMessaging): a bus
// message with its properties, contents and status, the tokens, parsers and helpers the channel
// add-ins call. Written from the add-ins' calls; a plain in-process version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Allabex.RemoteMessaging
{
    /// <summary>A bus message: header fields, properties and references to its stored contents.</summary>
    [Serializable]
    public class Message : IDisposable
    {
        public Message() { }

        public Message(string direction, string @class, string type)
        {
            Direction = direction;
            Class = @class;
            Type = type;
        }

        public int LINK { get; set; }
        public string GUID { get; set; } = Guid.NewGuid().ToString();
        public int? CorrLINK { get; set; }
        public string CorrGUID { get; set; }
        public string Channel { get; set; }
        public string Direction { get; set; }
        public string Class { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public DateTime? Date { get; set; } = DateTime.Now;
        public string From { get; set; }
        public string To { get; set; }
        public int? Priority { get; set; }
        public bool Async { get; set; }
        public MessageStatus Status { get; set; } = MessageStatus.NEW;
        public MessageProperty[] Properties { get; set; } = new MessageProperty[0];
        public MessageContentInfo[] Contents { get; set; } = new MessageContentInfo[0];

        public void SetStatus(string status) => SetStatus(status, null);

        public void SetStatus(string status, string info) => Status = new MessageStatus(status, info);

        public MessageProperty FindProperty(string name) =>
            Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public MessageProperty GetProperty(string name) =>
            FindProperty(name) ?? throw new MessageException($"Свойство '{name}' не найдено в сообщении {this}");

        public MessageContentInfo FindContent(string name) =>
            Contents.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public MessageContentInfo GetContent(string name) =>
            FindContent(name) ?? throw new MessageContentException($"Контент '{name}' не найден в сообщении {this}");

        public void AddNewProperty(MessageProperty property)
        {
            property.MsgLINK = LINK;
            Properties = Properties.Concat(new[] { property }).ToArray();
        }

        public int GetLinkAndDispose()
        {
            Dispose();
            return LINK;
        }

        public void Dispose() { }

        public override string ToString() => $"#{LINK} '{Name}' {From} -> {To} [{Status}]";
    }

    [Serializable]
    public class MessageProperty
    {
        public MessageProperty() { }
        public MessageProperty(int msgLink) { MsgLINK = msgLink; }

        public int MsgLINK { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Format { get; set; }
    }

    /// <summary>Reference to a stored content of a message (its text is read with GetMessageContent).</summary>
    [Serializable]
    public class MessageContentInfo
    {
        public int LINK { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int Length { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>A content of a message with its text.</summary>
    [Serializable]
    public class MessageContent : IDisposable
    {
        string text;

        public MessageContent() { }
        public MessageContent(int msgLink) { MsgLINK = msgLink; }

        public int LINK { get; set; }
        public int MsgLINK { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Comment { get; set; }
        public int Length { get; set; }
        public int FileSize { get; set; }

        /// <summary>The text; each get gives a new reader over it, a set reads the given reader to its end.</summary>
        public TextReader Value
        {
            get => text == null ? null : new StringReader(text);
            set => text = value?.ReadToEnd();
        }

        public void Dispose() { }

        public override string ToString() => $"#{LINK} '{Name}' ({Type})";
    }

    /// <summary>Status of a message; the static instances name the statuses the bus knows.</summary>
    [Serializable]
    public class MessageStatus
    {
        public static readonly MessageStatus NEW = new MessageStatus("NEW");
        public static readonly MessageStatus RECEIVING = new MessageStatus("RECEIVING");
        public static readonly MessageStatus DELIVERED = new MessageStatus("DELIVERED");
        public static readonly MessageStatus COMPLETED = new MessageStatus("COMPLETED");
        public static readonly MessageStatus ERROR = new MessageStatus("ERROR");
        public static readonly MessageStatus DELETED = new MessageStatus("DELETED");

        public MessageStatus(string value, string info = null)
        {
            Value = value;
            Info = info;
        }

        public string Value { get; }
        public string Info { get; }
        public bool IsError => Value == ERROR.Value;
        public bool IsCompleted => Value == COMPLETED.Value;
        public bool IsDelivered => Value == DELIVERED.Value;
        public bool IsDeleted => Value == DELETED.Value;

        public override string ToString() => Value;
    }

    public static class MessageConstants
    {
        public const string TYPE_COMMAND = "COMMAND";
        public const string STATUS_ERROR = "ERROR";
        public const string ERROR_UNKNOWN_COMMAND_MESSAGE_TEMPLATE = "Неизвестная команда '{0}'";
    }

    public class MessageException : Exception
    {
        public MessageException(string message) : base(message) { }
    }

    public class MessageContentException : MessageException
    {
        public MessageContentException(string message) : base(message) { }
    }

    public class SettingsException : Exception
    {
        public SettingsException(string message, string property) : base(message) { Property = property; }
        public string Property { get; }
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Checks that a message carries what the bus needs to route it.</summary>
    public static class MessageValidator
    {
        public static void CheckReceiveMessage(Services.Channels.ChannelInfo channel, Message msg)
        {
            if (!string.Equals(msg.To, channel.VirtAddress, StringComparison.OrdinalIgnoreCase))
                throw new MessageException($"Сообщение {msg} адресовано не каналу '{channel.VirtAddress}'");
        }

        public static void CheckResponseMessage(Services.Channels.ChannelInfo channel, Message msg)
        {
            if (string.IsNullOrEmpty(msg.To))
                throw new MessageException($"Не указан получатель ответного сообщения {msg}");
        }

        public static void CheckCommandMessage(Services.Channels.ChannelInfo channel, Message msg)
        {
            CheckReceiveMessage(channel, msg);
            if (msg.Type != MessageConstants.TYPE_COMMAND)
                throw new MessageException($"Сообщение {msg} не является командой");
        }
    }

    public static class DomainObjectConverter
    {
        /// <summary>Copies every field of one message onto another.</summary>
        public static void CloneTo(Message from, Message to)
        {
            foreach (var p in typeof(Message).GetProperties().Where(p => p.CanWrite))
                p.SetValue(to, p.GetValue(from));
        }

        /// <summary>The message of a stored header row, or null for none.</summary>
        public static Message ToObj(DAO.Message row) =>
            row == null ? null : new Message { LINK = row.LINK, Channel = row.Channel, Direction = row.Direction, Name = row.Name, Subject = row.Subject, Status = new MessageStatus(row.Status) };
    }

    /// <summary>Token of a reliable operation; cancelled when the event it was made for happens.</summary>
    public class ReliableToken : MarshalByRefObject, IDisposable
    {
        readonly CancellationTokenSource source = new CancellationTokenSource();

        public bool Enabled { get; set; } = true;
        public bool IsCancellationRequested => source.IsCancellationRequested;
        public CancellationToken Token => source.Token;
        public event EventHandler Cancelled;

        public void Cancel()
        {
            if (source.IsCancellationRequested) return;
            source.Cancel();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => source.Dispose();
    }

    public class CancelToken
    {
        public enum CancelEvent { AllBefore, Closing, Disposing }
    }

    /// <summary>A wait bound to a reliable token and a timeout.</summary>
    public class WaitingToken : IDisposable
    {
        public WaitingToken(ReliableToken token) { CancelToken = token?.Token ?? CancellationToken.None; }

        public CancellationToken CancelToken { get; }
        public TimeSpan Timeout { get; set; } = System.Threading.Timeout.InfiniteTimeSpan;

        public void Dispose() { }
    }

    /// <summary>Reads typed values of channel settings, with a fallback for missing or bad text.</summary>
    public static class Parser
    {
        public static string ParseString(string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

        public static bool ParseBool(string value, bool defaultValue)
        {
            switch (value?.Trim().ToUpperInvariant())
            {
                case "YES": case "TRUE": case "1": return true;
                case "NO": case "FALSE": case "0": return false;
                default: return defaultValue;
            }
        }

        public static int ParseInt(string value, int defaultValue) => int.TryParse(value, out var i) ? i : defaultValue;

        public static TimeSpan? ParseTime(string value, TimeSpan? defaultValue) =>
            TimeSpan.TryParse(value, out var t) ? t : defaultValue;

        public static Uri ParseUri(string value, UriKind kind, Uri defaultValue) =>
            Uri.TryCreate(value, kind, out var u) ? u : defaultValue;
    }

    /// <summary>Login and password, written as "login:password".</summary>
    [Serializable]
    public class CredentialInfo
    {
        public string Login { get; set; }
        public string Password { get; set; }

        public static CredentialInfo Parse(string text)
        {
            var parts = (text ?? "").Split(new[] { ':' }, 2);
            return new CredentialInfo { Login = parts[0], Password = parts.Length > 1 ? parts[1] : "" };
        }
    }

    public static class ExceptionExtensions
    {
        public static Services.Logging.ExceptionWrapper Wrap(this Exception ex) => new Services.Logging.ExceptionWrapper(ex);

        public static T Find<T>(this Exception ex) where T : Exception
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is T found) return found;
            return null;
        }

        public static string AllMessages(this Exception ex)
        {
            var list = new List<string>();
            for (var e = ex; e != null; e = e.InnerException) list.Add(e.Message);
            return string.Join(Environment.NewLine, list);
        }
    }

    /// <summary>Prepares a message that a channel sends onto the bus.</summary>
    public static class MessageSender
    {
        public static void PrepareSendMessage(Services.Channels.WebappRutimeBase channel, Message msg, ReliableToken token)
        {
            msg.From = channel.VirtAddress;
            msg.Channel = channel.VirtAddress;
            msg.Direction = "OUT";
            msg.SetStatus(MessageStatus.NEW.Value);
        }
    }
}
