// Stand-in for the message bus host's channel domains and web server: each hosted channel runs
// in its own ASP.NET application domain (System.Web.Hosting.ApplicationHost), which serves the
// add-in's web application; requests reach it from an HttpListener on 127.0.0.1 through a worker
// request (Debian's xsp4 does not start on this Mono).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;

namespace Allabex.RemoteMessaging.Host
{
    [Serializable]
    public class WebRequestData
    {
        public string Method, Path, Query, RemoteAddress;
        public int LocalPort;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
    }

    [Serializable]
    public class WebResponseData
    {
        public int Status = 200;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];
    }

    /// <summary>One hosted channel inside its application domain: creates, opens and feeds its runtime, and serves its web requests.</summary>
    public class ChannelDomain : MarshalByRefObject
    {
        WebappRutimeBase runtime;
        ReliableToken token;
        MessageDatabase database;
        Type[] types;
        Type runtimeType;
        string channelType;

        /// <summary>Lets the runtime's message queries read the host's message database file.</summary>
        public void UseDatabase(string path) => database = new MessageDatabase(path);

        public IChannelRuntime Runtime => runtime;

        /// <summary>Loads the add-in; gives the Properties string of its ChannelDescription of the given type.</summary>
        public string Load(string addinPath, string channelType)
        {
            var assembly = Assembly.LoadFrom(addinPath);
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var description = types.Select(t => t.GetCustomAttribute<ChannelDescriptionAttribute>())
                .FirstOrDefault(d => d != null && d.Type == channelType)
                ?? throw new InvalidOperationException($"В {addinPath} нет описания канала типа {channelType}");
            runtimeType = Type.GetType(description.ServiceTypeName, true);
            this.channelType = channelType;
            return description.Properties;
        }

        /// <summary>Creates the runtime that the description names.</summary>
        public void Create(IMessageService service, ChannelHostBase host)
        {
            runtime = (WebappRutimeBase)Activator.CreateInstance(runtimeType, service, host);
            ServiceApplicationBase.Channel = runtime;
            if (database != null) runtime.MessageDataAdapter.QueryFactory = t => database.OpenQuery();
            token = runtime.GetReliableToken(CancelToken.CancelEvent.Closing);
        }

        /// <summary>Opens and runs the runtime; gives the add-in's web application type, if any.</summary>
        public string Open()
        {
            try
            {
                runtime.Open();
                runtime.Run();
            }
            catch (Exception ex)
            {
                // A channel that fails to open stays on the bus, closed; the host goes on.
                runtime.SetError(ex);
                runtime.LogInfo($"Канал {channelType} не открыт: {ex.Message} {(ex as ChannelSettingsException)?.PropertyName}");
                return null;
            }
            runtime.LogInfo($"Канал {channelType} открыт ({runtimeType.FullName})");
            return types.FirstOrDefault(t => typeof(ServiceApplicationBase).IsAssignableFrom(t))?.FullName;
        }

        /// <summary>The bus's check of an opened channel: CheckState, Repair and Ping, each logged with its result, Online or the error's text.</summary>
        public void Check()
        {
            if (!runtime.IsOpened) return; // its settings kept it closed; Open logged why
            foreach (var call in new (string Name, Action Run)[] { ("CheckState", runtime.CheckState), ("Repair", runtime.Repair), ("Ping", runtime.Ping) })
            {
                try
                {
                    call.Run();
                    runtime.LogInfo($"{call.Name}: Online");
                }
                catch (Exception ex)
                {
                    runtime.LogInfo($"{call.Name}: {ex.Message}");
                }
            }
        }

        /// <summary>Hands a stored message to the runtime's ReceiveMessage; a failure puts the message in ERROR.</summary>
        public int? Receive(int link)
        {
            try
            {
                using (var msg = runtime.GetMessage(link, token))
                {
                    var reply = runtime.Receive(msg, token);
                    if (reply != null && reply.LINK == 0) runtime.SaveMessage(reply, token);
                    return reply?.LINK;
                }
            }
            catch (Exception ex)
            {
                runtime.LogError(ex);
                var msg = runtime.GetMessage(link, token);
                if (!msg.Status.IsError)
                {
                    msg.SetStatus(MessageStatus.ERROR.Value, ex.ToString());
                    runtime.SaveMessage(msg, token);
                }
                return null;
            }
        }

        public void Stop()
        {
            runtime.Close();
            runtime.Dispose();
        }

        public WebResponseData ProcessRequest(WebRequestData request)
        {
            var worker = new WorkerRequest(request);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            return worker.Response;
        }

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>A request as ASP.NET reads it and the answer it writes.</summary>
    class WorkerRequest : SimpleWorkerRequest
    {
        readonly WebRequestData request;
        readonly MemoryStream body = new MemoryStream();

        /// <summary>
        /// SimpleWorkerRequest writes the answer to the TextWriter it is given. Here that is
        /// TextWriter.Null, and the overrides below collect the status, headers and body into
        /// Response instead.
        /// </summary>
        public WorkerRequest(WebRequestData request) : base(request.Path.TrimStart('/'), request.Query, TextWriter.Null)
        {
            this.request = request;
        }

        public ManualResetEvent Done { get; } = new ManualResetEvent(false);
        public WebResponseData Response { get; } = new WebResponseData();

        /// <summary>
        /// SimpleWorkerRequest reports GET for every request. This gives the method that came in,
        /// so other methods such as POST reach the handler as they were sent.
        /// </summary>
        public override string GetHttpVerbName() => request.Method;
        public override string GetUriPath() => request.Path;
        public override string GetQueryString() => request.Query;
        public override string GetRawUrl() => string.IsNullOrEmpty(request.Query) ? request.Path : request.Path + "?" + request.Query;
        public override string GetRemoteAddress() => request.RemoteAddress;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => request.LocalPort;

        /// <summary>
        /// SimpleWorkerRequest passes no request headers on. Here a known header is looked up by
        /// its standard name in the copied headers, whose keys ignore case, and a header that is
        /// absent gives null.
        /// </summary>
        public override string GetKnownRequestHeader(int index) =>
            request.Headers.TryGetValue(GetKnownRequestHeaderName(index), out var value) ? value : null;

        /// <summary>
        /// Headers that ASP.NET has no known index for (an index below zero) are handed over as
        /// name and value pairs.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders() =>
            request.Headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();

        /// <summary>
        /// The whole body is given as preloaded, so ASP.NET takes it from here and does not ask to
        /// read any more of it.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() => request.Body;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int GetTotalEntityBodyLength() => request.Body.Length;

        public override void SendStatus(int statusCode, string statusDescription) => Response.Status = statusCode;

        public override void SendKnownResponseHeader(int index, string value) =>
            Response.Headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));

        public override void SendUnknownResponseHeader(string name, string value) =>
            Response.Headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Bytes that SimpleWorkerRequest would write to its TextWriter stay in memory until
        /// EndOfRequest copies them into Response.Body and sets Done.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) => body.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var data = new byte[length];
                SendResponseFromMemory(data, file.Read(data, 0, data.Length));
            }
        }

        // Mono's error pages end with a final flush and no EndOfRequest.
        public override void FlushResponse(bool finalFlush)
        {
            if (finalFlush) EndOfRequest();
        }

        public override void EndOfRequest()
        {
            Response.Body = body.ToArray();
            Done.Set();
        }
    }

    /// <summary>Passes HTTP requests on 127.0.0.1:port to a channel's application domain (port 0: a free one).</summary>
    public class WebServer
    {
        HttpListener listener;
        readonly ChannelDomain domain;

        public int Port { get; }

        public WebServer(ChannelDomain domain, int port)
        {
            this.domain = domain;
            for (var tries = 1; ; tries++)
            {
                Port = port != 0 ? port : FreePort();
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                try { listener.Start(); break; }
                catch (Exception) when (port == 0 && tries < 10) { } // taken since it was free: another one
            }
            Task.Run(Loop);
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            try { Answer(context); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = new WebRequestData
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.Url.AbsolutePath,
                Query = context.Request.Url.Query.TrimStart('?'),
                RemoteAddress = context.Request.RemoteEndPoint.Address.ToString(),
                LocalPort = Port,
            };
            foreach (string name in context.Request.Headers) request.Headers[name] = context.Request.Headers[name];
            using (var input = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(input);
                request.Body = input.ToArray();
            }
            var response = domain.ProcessRequest(request);
            context.Response.StatusCode = response.Status;
            foreach (var header in response.Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) context.Response.ContentType = header.Value;
                else if (!new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" }.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                    context.Response.Headers[header.Key] = header.Value;
            }
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            context.Response.Close();
        }

        public void Stop() => listener.Stop();
    }
}
