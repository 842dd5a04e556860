/*
 * Tests the transit add-in's channel inside a ServiceChannel with an in-memory store. The cases
 * are forwarding a bus message to the real address with signature removal, SOAPAction and header
 * rules; a check URL that stops the send when it fails; and the per-address block list counting
 * and expiring attempts. OpenChannel builds a TRANSIT.OUT channel with SID 2 and timeout 10 from
 * name-value pairs. PutMessage saves a message from CLIENT with primary content and properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Host;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.TransitService.Addin;
using Xunit;

namespace Transit.Tests
{
    /// <summary>The channel's own rules, run on ServiceChannel with the stand-in host's store.</summary>
    public class ChannelTests
    {
        const int Port = 18920;
        const string Ds = "http://www.w3.org/2000/09/xmldsig#";

        [Fact]
        public void BusMessageIsSentToTheRealAddressAndAnswered()
        {
            using (var service = new Service(Port))
            {
                // IGNORE_PARENT "Keep|urn:k" pairs an element name with its namespace. A signature
                // under that parent is kept, while the one directly under Root is removed.
                var channel = OpenChannel($"http://127.0.0.1:{Port}/svc", ("CT.SIGN_REMOVE.ENABLED", "Yes"), ("CT.SIGN_REMOVE.IGNORE_PARENT", "Keep|urn:k"),
                    ("CT.SOAP_ACTION.ENABLED", "Yes"), ("CT.SOAP_ACTION.NAME", "urn:Test"));
                // A Host header taken from the message is not forwarded: the service sees the host
                // of the real address instead.
                var link = PutMessage(channel, $"<Root xmlns:ds=\"{Ds}\"><Keep xmlns=\"urn:k\"><ds:Signature /></Keep><ds:Signature /></Root>",
                    ("HttpHeader.X-Id", "7"), ("HttpHeader.Host", "elsewhere"));

                var reply = channel.Receive(channel.GetMessage(link), null);

                Assert.Equal("/svc", service.Path);
                Assert.Equal($"<Root xmlns:ds=\"{Ds}\"><Keep xmlns=\"urn:k\"><ds:Signature /></Keep></Root>", service.Body);
                Assert.Equal("7", service.Headers["X-Id"]);
                Assert.Equal("urn:Test", service.Headers["SOAPAction"]);
                Assert.Equal($"127.0.0.1:{Port}", service.Headers["Host"]);
                reply = channel.GetMessage(reply.LINK);
                // The reply answers the request, goes back to its sender CLIENT and comes from
                // this channel.
                Assert.Equal((link, "CLIENT", "TRANSIT.OUT"), (reply.CorrLINK.Value, reply.To, reply.From));
                // The service's 202 is recorded as HttpHeader.Sys_StatusCode beside the copied
                // response headers.
                Assert.Equal("202", reply.FindProperty("HttpHeader.Sys_StatusCode").Value);
                Assert.Equal("yes", reply.FindProperty("HttpHeader.X-Answer").Value);
                Assert.Equal(Service.Answer, channel.GetMessageContent(reply.GetContent("response.xml").LINK, null).Value.ReadToEnd());
            }
        }

        [Fact]
        public void FailedCheckUrlStopsTheSend()
        {
            using (var service = new Service(Port))
            {
                // Port 1 on loopback is expected to refuse the check, which raises HttpException
                // before the service gets any request, so its Body stays null.
                var channel = OpenChannel($"http://127.0.0.1:{Port}/svc", ("CT.USE_CHECK_URL", "Yes"), ("CT.CHECK_URL", "http://127.0.0.1:1/"));
                var link = PutMessage(channel, "<Root />");

                Assert.Throws<HttpException>(() => channel.Receive(channel.GetMessage(link), null));
                Assert.Null(service.Body);
            }
        }

        [Fact]
        public void BlockListCountsAttemptsAndExpires()
        {
            // Trace with COUNT 2 and TIMEOUT 1: calls with false only look, and the two calls with
            // true count as attempts. The third counted call returns true, meaning refused. After
            // that even a look reports the address as blocked, another address is unaffected, and
            // after more than one second the entry has expired.
            var channel = OpenChannel("bus", ("CT.ACCESS.COUNT", "2"), ("CT.ACCESS.TIMEOUT", "1"));

            Assert.False(channel.CheckBlockList("10.0.0.1", false));
            Assert.False(channel.CheckBlockList("10.0.0.1", false));
            Assert.False(channel.CheckBlockList("10.0.0.1", true));
            Assert.False(channel.CheckBlockList("10.0.0.1", true));
            Assert.True(channel.CheckBlockList("10.0.0.1", true));
            Assert.True(channel.CheckBlockList("10.0.0.1", false));
            Assert.False(channel.CheckBlockList("10.0.0.2", true));

            Thread.Sleep(1100);
            Assert.False(channel.CheckBlockList("10.0.0.1", true));
        }

        static ServiceChannel OpenChannel(string realAddress, params (string Name, string Value)[] properties)
        {
            var info = new ChannelInfo
            {
                SID = "2", VirtAddress = "TRANSIT.OUT", RealAddress = realAddress, Timeout = 10,
                Properties = properties.Select(p => new ChannelProperty { Name = p.Name, Value = p.Value }).ToArray(),
            };
            var log = new HostLog(Path.GetTempFileName());
            var host = new ChannelHost(info, new MessageStore(), link => null, log);
            var service = new MessageService(log, new ChannelManager(address => null), new ServiceConfig(), new ServiceInfo());
            var channel = new ServiceChannel(service, host);
            channel.Open();
            return channel;
        }

        /// <summary>
        /// The message is saved twice: the first save gives the LINK that the property and content
        /// constructors need.
        /// </summary>
        static int PutMessage(ServiceChannel channel, string content, params (string Name, string Value)[] properties)
        {
            var msg = new Message { To = "TRANSIT.OUT", From = "CLIENT" };
            channel.SaveMessage(msg);
            foreach (var p in properties) msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = p.Name, Value = p.Value });
            channel.SaveMessage(msg);
            channel.SaveMessageContent(new MessageContent(msg.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Value = new StringReader(content) }, null);
            return msg.LINK;
        }
    }
}
