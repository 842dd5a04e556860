/*
 * Runs the PODD channel end to end inside one process. Each test opens a ServiceChannel over a
 * fresh in-memory MessageStore, saves a request message with primary content and properties, and
 * calls Receive. It then checks what the local Agent listener got and what the channel wrote back
 * to the store. OpenChannel, PutMessage and Content are the shared helpers, and the Agent's answer
 * text can be changed between sends to drive the reply conversion cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Host;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev4Podd.Addin;
using Xunit;

namespace Smev4Podd.Tests
{
    /// <summary>The channel's send, run through ServiceChannel.ReceiveMessage against a local listener standing in for the agent.</summary>
    public class ChannelTests
    {
        // The adapter is picked by "8171"/"8192" anywhere in the port, so these ports reach them too.
        const int ApiPort = 18171, RestSqlPort = 18192;

        [Fact]
        public void RestSqlSendStoresTheRequestAndGivesACorrelatedReply()
        {
            // The answer's query_id is expected to end up as the subject of both the request and
            // the reply.
            using (var agent = new Agent(RestSqlPort, "{\"query_id\": \"q-42\"}"))
            {
                var channel = OpenChannel(RestSqlPort);
                var link = PutMessage(channel, "select * from persons", ("SMEV4.Paths", "query"), ("HttpHeader.X-Node-Id", "node-1"));

                var reply = channel.Receive(channel.GetMessage(link), null);

                // The SMEV4.Paths value becomes the request path under the real address. A
                // property prefixed with HttpHeader. is sent as a header without the prefix.
                Assert.Equal("POST /query", agent.RequestLine);
                Assert.Equal("{\"query\":{\"query\":\"select * from persons\"}}", agent.Body);
                Assert.Equal("node-1", agent.Headers["X-Node-Id"]);
                var request = channel.GetMessage(link);
                Assert.Equal("COMPLETED", request.Status.Value);
                Assert.Equal("q-42", request.Subject);
                Assert.Equal(new[] { "request.json" }, request.Contents.Select(c => c.Name));
                // The reply is read back from the store, so its saved properties and contents are
                // checked rather than the returned object.
                reply = channel.GetMessage(reply.LINK);
                Assert.Equal(link, reply.CorrLINK);
                Assert.Equal("CLIENT", reply.To);
                Assert.Equal("q-42", reply.Subject);
                // The HTTP status is stored as text in a Status property, and the response headers
                // come back as HttpHeader. properties.
                Assert.Equal("200", reply.FindProperty("Status").Value);
                Assert.Contains(reply.Properties, p => p.Name.StartsWith("HttpHeader."));
                // A JSON answer with one top-level key becomes XML with that key as the root
                // element.
                Assert.Equal("<query_id>q-42</query_id>", Content(channel, reply, "result.xml"));
            }
        }

        [Fact]
        public void HeaderValueWithBracesIsSentAndAnswered()
        {
            using (var agent = new Agent(ApiPort, "{\"a\":1}"))
            {
                var channel = OpenChannel(ApiPort);
                // The value "{id}" must reach the agent literally, and the send must still
                // complete.
                var link = PutMessage(channel, "<Request><Id>1</Id></Request>", ("SMEV4.Paths", "api"), ("HttpHeader.X-Filter", "{id}"));

                var reply = channel.Receive(channel.GetMessage(link), null);

                Assert.Equal("{id}", agent.Headers["X-Filter"]);
                Assert.Equal("COMPLETED", channel.GetMessage(link).Status.Value);
                Assert.Equal("<a>1</a>", Content(channel, reply, "result.xml"));
            }
        }

        [Fact]
        public void ReplyJsonBecomesXmlUnderOneRootOrRootOrStaysJson()
        {
            const string xml = "<Request><Id>1</Id></Request>";
            using (var agent = new Agent(ApiPort, "{\"a\":1,\"b\":2}"))
            {
                var channel = OpenChannel(ApiPort);
                var reply = channel.Receive(channel.GetMessage(PutMessage(channel, xml, ("SMEV4.Paths", "api"))), null);
                // The XML request is sent as JSON with its root element kept as the outer key.
                Assert.Equal("{\"Request\":{\"Id\":\"1\"}}", agent.Body);
                // Two top-level keys cannot both be the root, so they are wrapped in <root>. The
                // result is indented and compared with Environment.NewLine line ends, hence the
                // Replace.
                Assert.Equal("<root>\r\n  <a>1</a>\r\n  <b>2</b>\r\n</root>".Replace("\r\n", Environment.NewLine), Content(channel, reply, "result.xml"));

                // Changing Answer on the running agent affects only the next request.
                agent.Answer = "{\"a\":{\"c\":3}}";
                reply = channel.Receive(channel.GetMessage(PutMessage(channel, xml, ("SMEV4.Paths", "api"))), null);
                Assert.Equal("<a>\r\n  <c>3</c>\r\n</a>".Replace("\r\n", Environment.NewLine), Content(channel, reply, "result.xml"));

                // A second channel on the same port, with conversion turned off, keeps the answer
                // as result.json exactly as it was received.
                channel = OpenChannel(ApiPort, new ChannelProperty { Name = "MESSAGE.CONVERT.CONTENT.ENABLED", Value = "No" });
                reply = channel.Receive(channel.GetMessage(PutMessage(channel, xml, ("SMEV4.Paths", "api"))), null);
                Assert.Equal("{\"a\":{\"c\":3}}", Content(channel, reply, "result.json"));
            }
        }

        [Fact]
        public void MessageWithoutContentEndsInError()
        {
            // No agent is started here: with no content saved, the send is expected to fail with
            // MessageException.
            var channel = OpenChannel(ApiPort);
            var msg = new Message { To = "PODD", From = "CLIENT" };
            channel.SaveMessage(msg);

            var error = Assert.Throws<MessageException>(() => channel.Receive(channel.GetMessage(msg.LINK), null));

            // The failure is both thrown and recorded: the stored status is an error whose Info
            // holds the exception text.
            var stored = channel.GetMessage(msg.LINK);
            Assert.True(stored.Status.IsError);
            Assert.Contains(error.Message, stored.Status.Info);
        }

        /// <summary>
        /// Each call builds its own MessageStore, log file and service, so channels opened in one
        /// test share no messages. The resolvers passed in always return null.
        /// </summary>
        static ServiceChannel OpenChannel(int port, params ChannelProperty[] properties)
        {
            var info = new ChannelInfo { VirtAddress = "PODD", RealAddress = $"http://127.0.0.1:{port}/", Properties = properties };
            var log = new HostLog(Path.GetTempFileName());
            var host = new ChannelHost(info, new MessageStore(), link => null, log);
            var service = new MessageService(log, new ChannelManager(address => null), new ServiceConfig(), new ServiceInfo());
            var channel = new ServiceChannel(service, host);
            channel.Open();
            return channel;
        }

        static int PutMessage(ServiceChannel channel, string content, params (string Name, string Value)[] properties)
        {
            var msg = new Message { To = "PODD", From = "CLIENT" };
            // The first save gives the message its LINK, which the property and content
            // constructors need. The second save stores the added properties.
            channel.SaveMessage(msg);
            foreach (var p in properties) msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = p.Name, Value = p.Value });
            channel.SaveMessage(msg);
            // The text is saved under {MESSAGE_PRIMARY_CONTENT}, the content name the tests expect
            // the channel to send.
            channel.SaveMessageContent(new MessageContent(msg.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Value = new StringReader(content) }, null);
            return msg.LINK;
        }

        /// <summary>
        /// Reads the named content of the stored copy of msg to its end; msg itself only supplies
        /// the LINK.
        /// </summary>
        static string Content(ServiceChannel channel, Message msg, string name) =>
            channel.GetMessageContent(channel.GetMessage(msg.LINK).GetContent(name).LINK, null).Value.ReadToEnd();

        /// <summary>Answers every POST with a set text and keeps the last request.</summary>
        sealed class Agent : IDisposable
        {
            readonly HttpListener listener = new HttpListener();

            public Agent(int port, string answer)
            {
                Answer = answer;
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Requests are handled one at a time on a background task. Each request overwrites
                // RequestLine, Headers and Body, so only the last one is kept.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        RequestLine = $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath}";
                        Headers = context.Request.Headers;
                        // The request fields are set before the response is written, so they are
                        // in place by the time the channel's send returns.
                        using (var reader = new StreamReader(context.Request.InputStream)) Body = reader.ReadToEnd();
                        var bytes = Encoding.UTF8.GetBytes(Answer);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Answer { get; set; }
            public string RequestLine { get; private set; }
            public string Body { get; private set; }
            public System.Collections.Specialized.NameValueCollection Headers { get; private set; }

            public void Dispose() => listener.Close();
        }
    }
}
