using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Host;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Producer.Addin;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Smev3Producer.Tests
{
    /// <summary>
    /// The SMEV3 channel wired as the bus host wires it (message store with its header database,
    /// a FOLDER producer channel), polling the SMEV3 stand-in server that runs in this process.
    /// The test certificate of Allabex.Smev3Producer.Addin/host/make-cert.sh must be in the store.
    /// </summary>
    sealed class Smev3Channel : IDisposable
    {
        static readonly object serverLock = new object();
        static string serverDir;
        static int serverPort;

        public readonly MessageStore Store;
        public readonly string LogFile;
        public readonly ServiceChannel Channel;
        /// <summary>Links of the messages the channel handed on to the producer.</summary>
        public readonly List<int> Delivered = new List<int>();

        public Smev3Channel(params (string Name, string Value)[] properties)
        {
            StartServer();
            var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smev3-" + Guid.NewGuid().ToString("N"))).FullName;
            var database = new MessageDatabase(Path.Combine(work, "messages.db"), true);
            Store = new MessageStore { Database = database };
            var log = new HostLog(LogFile = Path.Combine(work, "bus.log"));
            var producer = new FolderChannel(null, new ChannelHost(new ChannelInfo { VirtAddress = "PRODUCER" }, Store, link => null, log));
            var service = new MessageService(log, new ChannelManager(address => address == "PRODUCER" ? producer : address == "SMEV3" ? Channel : null),
                new ServiceConfig { TempDir = work }, new ServiceInfo());
            var settings = new Dictionary<string, string>
            {
                ["SMEV3PROD.CHANNEL"] = "PRODUCER",
                ["SMEV3PROD.CERT_NUMBER"] = "5E3A0001",
                ["SMEV3PROD.SMEV.VERSION"] = "1.2",
                ["SMEV3PROD.SCAN.INTERVAL"] = "00:00:01",
                ["SMEV3PROD.SMEV.TEMPLATES"] = TemplatesDir,
            };
            foreach (var p in properties) settings[p.Name] = p.Value;
            var info = new ChannelInfo
            {
                VirtAddress = "SMEV3", RealAddress = $"http://127.0.0.1:{serverPort}/smev/v1.2/ws", Timeout = 30,
                Properties = settings.Where(p => p.Value != null).Select(p => new ChannelProperty { Name = p.Key, Value = p.Value }).ToArray(),
            };
            // As the bus does for a FOLDER channel: the message is delivered and stays there.
            var host = new ChannelHost(info, Store, link =>
            {
                var msg = Store.FindMessage(link);
                msg.SetStatus(MessageStatus.DELIVERED.Value);
                Store.SaveMessage(msg);
                lock (Delivered) Delivered.Add(link);
                return null;
            }, log);
            Channel = new ServiceChannel(service, host);
            Channel.MessageDataAdapter.QueryFactory = token => database.OpenQuery();
        }

        /// <summary>The repository's root folder.</summary>
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>The add-in's message templates where no build writes them (a build beside a test run may rewrite the copies in bin).</summary>
        public static readonly string TemplatesDir = Path.Combine(Repo, "Allabex.Smev3Producer.Addin", "Templates");

        static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "BackEnd.sln")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

        public static string Queue => Path.Combine(serverDir, "queue");
        public static string Responses => Path.Combine(serverDir, "responses");

        /// <summary>
        /// The acknowledgements of a request, "true" or "false" each. The stand-in once logged one
        /// acknowledgement twice in CI, so tests wait for new ones rather than for a count.
        /// </summary>
        public static string[] Acks(string id)
        {
            var path = Path.Combine(serverDir, "acks.log");
            return File.Exists(path)
                ? File.ReadAllLines(path).Where(l => l.StartsWith(id + " ")).Select(l => l.Substring(l.IndexOf('=') + 1)).ToArray()
                : new string[0];
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Условие не выполнилось");
                Thread.Sleep(200);
            }
        }

        /// <summary>Waits until a server listens on the port of 127.0.0.1.</summary>
        public static void WaitForPort(int port) => WaitFor(() =>
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }, 10);

        /// <summary>
        /// A server on a free port of 127.0.0.1 that answers each request with the given action, on a
        /// background thread, until it is disposed; it listens once this returns.
        /// </summary>
        public static HttpListener Listen(Action<HttpListenerContext> answer, out int port)
        {
            port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    // A closed listener or a dropped connection ends only that request.
                    try { var context = listener.GetContext(); answer(context); context.Response.Close(); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static int ServerPort
        {
            get { StartServer(); return serverPort; }
        }

        static void StartServer()
        {
            lock (serverLock)
            {
                if (serverDir != null) return;
                serverDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smev3-server-" + Guid.NewGuid().ToString("N"))).FullName;
                serverPort = FreePort();
                new Thread(() => Smev3Server.Program.Main(new[] { serverDir, serverPort.ToString() })) { IsBackground = true }.Start();
                WaitForPort(serverPort);
            }
        }

        public void Dispose()
        {
            Channel.Close();
            Channel.Dispose();
        }
    }
}
