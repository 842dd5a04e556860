/*
 * Drives the SMEV3 producer channel end to end against the SMEV3 server that Smev3Channel starts
 * in this process. A request written as a file into the server's queue folder is picked up by the
 * running channel, and the tests read the acknowledgements the server logs and the messages the
 * channel hands to the PRODUCER address. Other tests point the channel at a throwaway
 * HttpListener, or at port 1 where nothing is expected to listen, to reach error paths. Further
 * tests push a producer answer through Receive to check the outgoing SendResponseRequest, and
 * check that Open rejects bad settings. Each test opens the channel before Run or Receive, and
 * disposing it at the end of the using block closes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Producer.Addin.Adapters;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>The channel's exchange with the SMEV3 stand-in: polling, acknowledgement and SendResponse.</summary>
    public class ExchangeTests
    {
        /// <summary>
        /// The request payload; the first test expects the same text back inside the delivered
        /// message's response.xml content.
        /// </summary>
        const string Request = "<PassportRequest xmlns=\"urn://example/passport/1.0.0\"><Number>123456</Number></PassportRequest>";

        [Fact]
        public void NewRequestGoesToTheProducerAndIsAcknowledgedARepeatedOneIsOnlyAcknowledged()
        {
            // A fresh GUID names the queue file and is the key Acks filters on, so lines that
            // other tests left in the shared acks.log never match.
            var id = Guid.NewGuid().ToString();
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                smev.Channel.Run();
                // The file name without .xml is the id; the test expects it back as the delivered
                // message's Subject and as the key of its acknowledgements.
                File.WriteAllText(Path.Combine(Smev3Channel.Queue, id + ".xml"), Request);
                // Waits up to WaitFor's default 20 seconds, checking every 200 ms. Delivered is
                // read right after with no further wait, so the test relies on delivery being
                // finished once the first acknowledgement appears.
                Smev3Channel.WaitFor(() => Smev3Channel.Acks(id).Length > 0);

                // Single fails on zero or several deliveries; Delivered is filled by the host
                // callback that Smev3Channel installs.
                var msg = smev.Store.FindMessage(smev.Delivered.Single());
                Assert.Equal(("GetRequestResponse", id, "PRODUCER", "SMEV3"), (msg.Name, msg.Subject, msg.To, msg.From));
                var response = smev.Channel.GetMessageContent(msg.GetContent("response.xml").LINK, null).Value.ReadToEnd();
                Assert.Contains("<PassportRequest xmlns=\"urn://example/passport/1.0.0\"><Number>123456</Number></PassportRequest>", response);
                // Distinct rather than a count, so an acknowledgement logged twice still yields a
                // single "true".
                Assert.Equal(new[] { "true" }, Smev3Channel.Acks(id).Distinct());

                // The count before the resend lets the next wait look for one new acknowledgement
                // instead of a total, which a duplicated log line would throw off.
                var acked = Smev3Channel.Acks(id).Length;
                File.WriteAllText(Path.Combine(Smev3Channel.Queue, id + ".xml"), Request);
                Smev3Channel.WaitFor(() => Smev3Channel.Acks(id).Length > acked);
                Assert.Equal(new[] { "true" }, Smev3Channel.Acks(id).Distinct());
                // The same id sent again is acknowledged positively but is not delivered a second
                // time, so Delivered still holds one link.
                Assert.Single(smev.Delivered);
            }
        }

        [Fact]
        public void FailingRequestIsAcknowledgedWithAnErrorWhenTheSettingAllowsIt()
        {
            var id = Guid.NewGuid().ToString();
            // The request's attachment lies on an FTP server that does not answer.
            var request = $"<request><content>{Request}</content><FSAttachmentsList><FSAttachment><uuid>{Guid.NewGuid()}</uuid>" +
                          "<UserName>u</UserName><Password>p</Password><FileName>scan.pdf</FileName></FSAttachment></FSAttachmentsList></request>";
            // ACK_ERROR.ENABLED lets the failure be answered with a negative acknowledgement; the
            // FTP URL uses port 1 on loopback, and the two-second FTP timeout keeps the failed
            // attempt short.
            using (var smev = new Smev3Channel(("SMEV3PROD.SMEV.ACK_ERROR.ENABLED", "Yes"), ("SMEV3PROD.FTP.URL", "ftp://127.0.0.1:1/"), ("SMEV3PROD.FTP.TIMEOUT", "00:00:02")))
            {
                smev.Channel.Open();
                smev.Channel.Run();
                File.WriteAllText(Path.Combine(Smev3Channel.Queue, id + ".xml"), request);
                Smev3Channel.WaitFor(() => Smev3Channel.Acks(id).Length > 0);

                // Every acknowledgement for this id must be "false", and nothing may have reached
                // the producer.
                Assert.Equal(new[] { "false" }, Smev3Channel.Acks(id).Distinct());
                Assert.Empty(smev.Delivered);
                // The channel logs the error after the acknowledgement.
                Smev3Channel.WaitFor(() => File.Exists(smev.LogFile) && File.ReadAllText(smev.LogFile).Contains("Ошибка подключения к Ftp серверу ftp://127.0.0.1:1/"));
            }
        }

        [Fact]
        public void RequestInAnMtomAnswerWithoutPartsEndsInError()
        {
            // The exchange announces MTOM but sends the envelope without any part.
            var envelope = Encoding.UTF8.GetBytes($"<ns2:GetRequestResponse><ns2:MessageId>{Guid.NewGuid()}</ns2:MessageId></ns2:GetRequestResponse>");
            // Listen answers every request the channel sends with the same header and body until
            // the using block disposes it.
            using (Smev3Channel.Listen(context =>
            {
                // The header announces multipart/related with boundary "part", but the body
                // written next has no boundary line, so it holds no MIME parts.
                context.Response.ContentType = "multipart/related; type=\"application/xop+xml\"; boundary=\"part\"";
                context.Response.OutputStream.Write(envelope, 0, envelope.Length);
            }, out var port))
            using (var smev = new Smev3Channel())
            {
                // Redirects the channel from the in-process server to this listener; the address
                // is changed before Open and Run.
                smev.Channel.Info.RealAddress = $"http://127.0.0.1:{port}/smev/v1.2/ws";
                smev.Channel.Open();
                smev.Channel.Run();

                // The first message the channel saves is the one made for the request.
                Smev3Channel.WaitFor(() => smev.Store.FindMessage(1)?.Status.Value == MessageConstants.STATUS_ERROR);
            }
        }

        [Fact]
        public void ProducersAnswerGoesOutAsSignedSendResponseRequestAndItsAnswerComesBackCorrelated()
        {
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                var answer = new Message { To = "SMEV3", From = "PRODUCER", Name = "Response" };
                // The message is saved before its property and content are built, because both are
                // constructed from answer.LINK.
                smev.Channel.SaveMessage(answer);
                // The {TO} value is expected as the To element of the stored SendResponseRequest,
                // checked below.
                answer.AddNewProperty(new MessageProperty(answer.LINK) { Name = "{TO}", Value = "reply-to-1" });
                smev.Channel.SaveMessage(answer);
                smev.Channel.SaveMessageContent(new MessageContent(answer.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Value = new StringReader("<Answer xmlns=\"urn://example\">yes</Answer>") }, null);

                // Receive gets the reloaded message and a fresh ReliableToken and returns the
                // message built from the exchange's answer.
                var reply = smev.Channel.Receive(smev.Channel.GetMessage(answer.LINK), new ReliableToken());

                var sent = smev.Channel.GetMessage(answer.LINK);
                // After sending, the same LINK carries the name SendResponseRequest, status
                // COMPLETED and only the request.xml content, in place of the primary content
                // saved above.
                Assert.Equal(("SendResponseRequest", "COMPLETED"), (sent.Name, sent.Status.Value));
                Assert.Equal(new[] { "request.xml" }, sent.Contents.Select(c => c.Name));
                // The reply points back through CorrLINK to the sent message, goes to PRODUCER and
                // shares its Subject, which also names the file checked under Responses.
                Assert.Equal(("SendResponseResponse", answer.LINK, "PRODUCER", sent.Subject), (reply.Name, reply.CorrLINK, reply.To, reply.Subject));
                Assert.Contains("SendResponseResponse", smev.Channel.GetMessageContent(reply.GetContent("response.xml").LINK, null).Value.ReadToEnd());
                // The stand-in keeps a SendResponseRequest only when its signature checks out.
                var stored = new XmlDocument();
                stored.Load(Path.Combine(Smev3Channel.Responses, sent.Subject + ".xml"));
                Assert.Equal("reply-to-1", stored.SelectSingleNode("//*[local-name()='To']").InnerText);
                Assert.NotNull(stored.SelectSingleNode("//*[local-name()='CallerInformationSystemSignature']/*[local-name()='Signature']"));
            }
        }

        /// <summary>
        /// Each row leaves one setting invalid and expects Open to name it. A null certificate is
        /// dropped by Smev3Channel. An unknown producer address, or the channel's own address
        /// SMEV3, fails CHANNEL. An S3 URL without a trailing slash fails HTTPS3.URL, and one with
        /// the slash but no login fails HTTPS3.LOGIN.
        /// </summary>
        [Theory]
        [InlineData(null, "PRODUCER", null, "SMEV3PROD.CERT_NUMBER")]
        [InlineData("5E3A0001", "NOWHERE", null, "SMEV3PROD.CHANNEL")]
        [InlineData("5E3A0001", "SMEV3", null, "SMEV3PROD.CHANNEL")]
        [InlineData("5E3A0001", "PRODUCER", "http://127.0.0.1:9000/bucket", "SMEV3PROD.HTTPS3.URL")]
        [InlineData("5E3A0001", "PRODUCER", "http://127.0.0.1:9000/bucket/", "SMEV3PROD.HTTPS3.LOGIN")]
        public void SettingsErrorStopsOpenWithTheSettingsName(string cert, string producer, string s3Url, string setting)
        {
            using (var smev = new Smev3Channel(("SMEV3PROD.CERT_NUMBER", cert), ("SMEV3PROD.CHANNEL", producer), ("SMEV3PROD.HTTPS3.URL", s3Url)))
            {
                var error = Assert.Throws<ChannelSettingsException>(() => smev.Channel.Open());
                Assert.Equal(setting, error.PropertyName);
                // A failed Open must leave the channel closed.
                Assert.False(smev.Channel.IsOpened);
            }
        }

        [Fact]
        public void PingAndCheckStateReachTheExchangeAndTheProducer()
        {
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                smev.Channel.Ping();
                smev.Channel.CheckState();
                Assert.True(smev.Channel.Info.Online);
            }
            using (var smev = new Smev3Channel())
            {
                // Port 1 on loopback is expected to have no listener, so Ping throws and Online
                // must be false afterwards.
                smev.Channel.Info.RealAddress = "http://127.0.0.1:1/smev/v1.2/ws";
                smev.Channel.Open();
                Assert.ThrowsAny<Exception>(() => smev.Channel.Ping());
                Assert.False(smev.Channel.Info.Online);
            }
        }

        [Fact]
        public void CancelledWaitForTheExchangeEndsInCancellation()
        {
            var reliable = new ReliableToken();
            // The wait is cancelled while its retry loop pauses between attempts.
            Task.Delay(300).ContinueWith(_ => reliable.Cancel());

            // The adapter is used on its own, without a channel. Port 1 keeps every attempt
            // failing, so the loop can end only through the token, about 300 ms in; ThrowsAny also
            // accepts subclasses such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => new Smev3Adapter().WaitConnection("http://127.0.0.1:1/smev/v1.2/ws?wsdl", reliable));
        }
    }
}
