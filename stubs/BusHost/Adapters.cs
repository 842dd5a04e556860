// Stand-in for the message bus host's adapter and library types (namespaces
// Allabex.RemoteMessaging.Adapters, .Data, .DAO, .Commands, .Lib, .Lib.Mime, .Lib.Collections):
// an HTTP client over the framework's WebClient, network shares, the message query and the
// command contract. Written from the add-ins' calls.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Web;

namespace Allabex.RemoteMessaging.Adapters
{
    /// <summary>WebClient with a timeout, cookies, a content type and the Expect: 100-continue switch.</summary>
    public class HttpClient : WebClient
    {
        readonly RemoteCertificateValidationCallback validation;

        public HttpClient() { }

        public HttpClient(RemoteCertificateValidationCallback validation) { this.validation = validation; }

        /// <summary>Timeout in seconds (007 sets the channel's Timeout and its HTTP.TIMEOUT in whole seconds).</summary>
        public int Timeout { get; set; } = 100;
        public CookieContainer CookieContainer { get; set; }
        public bool Expect100Continue { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool AllowRedirect { get; set; } = true;

        public string ContentType
        {
            get => Headers[HttpRequestHeader.ContentType];
            set => Headers[HttpRequestHeader.ContentType] = value;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = Timeout * 1000;
            request.PreAuthenticate = PreAuthenticate;
            if (request is HttpWebRequest http)
            {
                http.CookieContainer = CookieContainer;
                http.ServicePoint.Expect100Continue = Expect100Continue;
                http.AllowAutoRedirect = AllowRedirect;
                if (validation != null) http.ServerCertificateValidationCallback = validation;
            }
            return request;
        }
    }

    /// <summary>An HTTP failure with the status and body of the answer, when there is one.</summary>
    public class HttpException : Exception
    {
        public HttpException(WebException ex) : base(Describe(ex), ex)
        {
            StatusCode = (ex.Response as HttpWebResponse)?.StatusCode;
        }

        public HttpStatusCode? StatusCode { get; }

        static string Describe(WebException ex)
        {
            if (!(ex.Response is HttpWebResponse response)) return ex.Message;
            using (var reader = new StreamReader(response.GetResponseStream()))
                return $"{(int)response.StatusCode} {response.StatusDescription}: {reader.ReadToEnd()}";
        }
    }

    /// <summary>Access to a folder, local or on a network share.</summary>
    public class NetworkConnection : IDisposable
    {
        NetworkConnection(string path)
        {
            NetworkPath = path;
            Created = DateTime.Now;
        }

        public string NetworkPath { get; }
        public DateTime Created { get; }

        /// <summary>Opens the folder; the stand-in reaches only folders this machine mounts, with its own rights.</summary>
        public static NetworkConnection Open(string path, NetworkCredential credential)
        {
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
            return new NetworkConnection(path);
        }

        public void Dispose() { }
    }

    /// <summary>Queries over the channel's messages.</summary>
    public class MessageDataAdapter
    {
        public Func<ReliableToken, Data.IDataQuery> QueryFactory { get; set; }

        public Data.IDataQuery OpenQuery(ReliableToken token) =>
            (QueryFactory ?? throw new NotSupportedException("Запросы к сообщениям не настроены"))(token);
    }
}

namespace Allabex.RemoteMessaging.Data
{
    public interface IDataQuery : IDisposable
    {
        NHibernate.IQueryOver<T, T> Open<T>() where T : class;
    }
}

namespace Allabex.RemoteMessaging.DAO
{
    /// <summary>Stored row of a message header, as the message queries see it.</summary>
    public class Message
    {
        public virtual int LINK { get; set; }
        public virtual string Channel { get; set; }
        public virtual string Direction { get; set; }
        public virtual string Name { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Status { get; set; }
    }
}

namespace Allabex.RemoteMessaging.Commands
{
    /// <summary>A command a channel runs on a command message; gives the link of its answer.</summary>
    public interface IMessageCommand
    {
        string Name { get; }
        int? Execute(Services.Channels.IChannelRuntime channel, int msgLink, ReliableToken token, params object[] args);
    }
}

namespace Allabex.RemoteMessaging.Lib.Mime
{
    public static class Mime
    {
        public static class Types
        {
            public static string GetMimeType(string fileName) => MimeMapping.GetMimeMapping(fileName);
        }
    }
}

namespace Allabex.RemoteMessaging.Lib.Collections
{
    public static class NameValueCollectionExtensions
    {
        public static bool HasKey(this NameValueCollection collection, string key) => Array.IndexOf(collection.AllKeys, key) >= 0;
    }
}
