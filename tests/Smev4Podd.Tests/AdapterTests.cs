/*
 * Exercises the PODD add-in's adapter layer piece by piece: the router that maps a port text to an
 * adapter, the API and REST SQL adapters that turn request content into JSON, the HTTP adapter's
 * use of a configured web proxy, the reading of declared channel settings, and the hub that passes
 * log records, messages and status to its connections. Each test builds its objects directly, with
 * no channel or host. The proxy test runs a one-connection TCP listener on a background task, and
 * the hub test records the calls it receives with the nested HubClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Allabex.RemoteMessaging.Host;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev4Podd.Addin;
using Allabex.Smev4Podd.Addin.Adapters;
using Allabex.Smev4Podd.Addin.Configuration;
using Allabex.Smev4Podd.Addin.Hubs;
using Allabex.Smev4Podd.Addin.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Smev4Podd.Tests
{
    public class AdapterTests
    {
        [Fact]
        public void RouterPicksTheAdapterByPort()
        {
            var router = new MessageAdapterRouter();
            Assert.IsType<ApiAdapter>(router.Resolve("8171"));
            Assert.IsType<RestSqlAdapter>(router.Resolve("8192"));
            // A port that maps to neither adapter is expected to be refused with
            // NotSupportedException rather than given a default adapter.
            Assert.Throws<NotSupportedException>(() => router.Resolve("7500"));
        }

        [Fact]
        public void ApiAdapterTurnsXmlIntoJsonAndPassesJsonThrough()
        {
            var adapter = new ApiAdapter();
            const string xml = "<Request><Service>passport</Service><Number>1</Number></Request>";
            // With false the root element stays as the outer JSON key. Element text always becomes
            // a JSON string, so <Number>1</Number> yields "1", not 1.
            Assert.Equal("{\"Request\":{\"Service\":\"passport\",\"Number\":\"1\"}}", adapter.AdaptContent(xml, false));
            // With true the root is dropped and only its children form the object.
            Assert.Equal("{\"Service\":\"passport\",\"Number\":\"1\"}", adapter.AdaptContent(xml, true));
            Assert.Equal("{\"a\": [1, 2]}", adapter.AdaptContent("{\"a\": [1, 2]}", false));
            Assert.Throws<InvalidOperationException>(() => adapter.AdaptContent("not xml", false));
        }

        [Fact]
        public void RestSqlAdapterWrapsSqlInAQueryAndPassesJsonThrough()
        {
            var adapter = new RestSqlAdapter();
            // Surrounding whitespace is trimmed, then the SQL text becomes the value of an inner
            // "query" field inside an outer "query" object. JSON input on the next line is trimmed
            // but otherwise kept as it is.
            Assert.Equal("{\"query\":{\"query\":\"select 1\"}}", adapter.AdaptContent("  select 1 ", false));
            Assert.Equal("{\"query\": \"x\"}", adapter.AdaptContent(" {\"query\": \"x\"} ", false));
        }

        [Fact]
        public void ChannelHttpAdapterSendsThroughItsProxy()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the proxy address is built.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            try
            {
                // The proxy keeps the request line, reads the rest of the request and answers 200.
                var requestLine = Task.Run(() =>
                {
                    using (var client = proxy.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var line = reader.ReadLine();
                        string header;
                        var length = 0;
                        // Headers are read up to the blank line. "Content-Length:" is 15
                        // characters, so Substring(15) leaves the number, and int.Parse accepts
                        // its leading space. The body is then drained before the answer is
                        // written.
                        while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15));
                        reader.Read(new char[length], 0, length);
                        // Content-Length: 0 with Connection: close lets the client finish the
                        // response without waiting for more data.
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                        return line;
                    }
                });
                // The .invalid host name is reserved and never resolves, so this send can succeed
                // only through the proxy, which receives the absolute URL in its request line.
                var adapter = new ChannelHttpAdapter(new ChannelInfo(), new SmevHttpClient())
                {
                    Url = new Uri("http://podd.invalid/api"),
                    WebProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}/"),
                };

                Assert.Equal(HttpStatusCode.OK, adapter.SendMessageToSmev("{}", null).StatusCode);
                // Result waits for the listener task, which returns only after it has answered.
                Assert.Equal("POST http://podd.invalid/api HTTP/1.1", requestLine.Result);
            }
            finally
            {
                proxy.Stop();
            }
        }

        [Fact]
        public void DeclaredProxyAndScanIntervalSettingsAreRead()
        {
            // The declared properties as the host passes them on, with the proxy on and another interval.
            var properties = JArray.Parse("[" + Smev4PoddSettings.DEFAULT_PROPERTIES + "]")
                .Select(p => new ChannelProperty { Name = (string)p["Name"], Value = (string)p["Value"] }).ToList();
            // Single requires each suffix to match exactly one declared name. DEFAULT_PROPERTIES
            // is a comma-separated run of JSON objects, hence the brackets added so it parses as
            // an array.
            properties.Single(p => p.Name.EndsWith(".USE_WEBPROXY")).Value = "Yes";
            properties.Single(p => p.Name.EndsWith(".SCAN.INTERVAL")).Value = "00:00:30";

            var settings = new Smev4PoddSettings(properties);

            Assert.True(settings.UseWebProxy);
            Assert.Equal(TimeSpan.FromSeconds(30), settings.ScanInterval);
        }

        [Fact]
        public void HubSendsLogRecordsMessagesAndStatusToEachConnection()
        {
            var hub = new HubConnectionManager(new HostLog(Path.GetTempFileName()));
            // Two connections show that the hub calls every one of them, not just the first.
            var clients = new[] { new HubClient("a"), new HubClient("b") };
            foreach (var client in clients) hub.AddConnection(client);
            var record = new Dictionary<string, object> { { "Text", "hello" } };
            var status = new Dictionary<string, object> { { "PODD", "Online" } };

            hub.SendLogToBus(record);
            hub.SendMessagesToBus(new[] { new TransportMessage { LINK = 7, From = "PODD", To = "CLIENT", Status = "COMPLETED" } });
            hub.SendStatusToBus(status);

            // Assert.Same checks that each client got the very dictionary that was passed in.
            Assert.All(clients, c => Assert.Same(record, c.Log));
            Assert.All(clients, c => Assert.Equal(new[] { 7 }, c.Messages.Select(m => m.LINK)));
            Assert.All(clients, c => Assert.Same(status, c.Status));
        }

        /// <summary>A hub connection whose client keeps what it is given.</summary>
        sealed class HubClient : IHubConnection, IChannelHubClient
        {
            public HubClient(string id) { ConnectionId = id; }
            public string ConnectionId { get; }
            public IChannelHubClient Client => this;
            public IDictionary<string, object> Log, Status;
            public List<TransportMessage> Messages;
            /// <summary>
            /// Each Receive method only stores its argument and returns a completed task, so each
            /// field is set as soon as the hub makes the call.
            /// </summary>
            public Task ReceiveLog(IDictionary<string, object> record) { Log = record; return Task.CompletedTask; }
            public Task ReceiveMessages(List<TransportMessage> messages) { Messages = messages; return Task.CompletedTask; }
            public Task ReceiveStatus(IDictionary<string, object> status) { Status = status; return Task.CompletedTask; }
            public void Dispose() { }
        }
    }
}
