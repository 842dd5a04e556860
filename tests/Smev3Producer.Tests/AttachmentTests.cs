using System;
using System.IO;
using System.Linq;
using System.Xml;
using Allabex.RemoteMessaging;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>Attachments of the producer's answer, placed on the FTP stand-in (a local FTP server, see .ci/run).</summary>
    public class AttachmentTests
    {
        internal const string FtpUrl = "ftp://127.0.0.1:2121/", FtpRoot = "/tmp/smev3-ftp";

        [Fact]
        public void RefAttachmentGoesToFtpWithItsHeaderInTheSendResponseRequest()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "scan of the passport");
            using (var smev = new Smev3Channel(("SMEV3PROD.FTP.URL", FtpUrl), ("SMEV3PROD.FTP.LOGIN", "smev"), ("SMEV3PROD.FTP.PASSWORD", "smev")))
            {
                smev.Channel.Open();
                var sent = Send(smev, ("{REF_ATTACHMENT}_passport.txt", file), ("{REF_ATTACHMENT_TEXT}_note.txt", "a note"));

                var request = Request(smev, sent);
                var uuids = request.SelectNodes("//*[local-name()='RefAttachmentHeader']/*[local-name()='uuid']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                Assert.Equal(2, uuids.Length);
                Assert.Equal("scan of the passport", File.ReadAllText(Path.Combine(FtpRoot, uuids[0], "passport.txt")));
                Assert.Equal("a note", File.ReadAllText(Path.Combine(FtpRoot, uuids[1], "note.txt")));
                Assert.Equal("text/plain", request.SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='MimeType']").InnerText);
            }
        }

        internal static Message Send(Smev3Channel smev, params (string Name, string Value)[] properties)
        {
            var answer = new Message { To = "SMEV3", From = "PRODUCER", Name = "Response" };
            smev.Channel.SaveMessage(answer);
            answer.AddNewProperty(new MessageProperty(answer.LINK) { Name = "{TO}", Value = "reply-to-1" });
            foreach (var p in properties) answer.AddNewProperty(new MessageProperty(answer.LINK) { Name = p.Name, Value = p.Value });
            smev.Channel.SaveMessage(answer);
            smev.Channel.SaveMessageContent(new MessageContent(answer.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Value = new StringReader("<Answer xmlns=\"urn://example\">yes</Answer>") }, null);
            smev.Channel.Receive(smev.Channel.GetMessage(answer.LINK), new ReliableToken());
            return smev.Channel.GetMessage(answer.LINK);
        }

        internal static XmlDocument Request(Smev3Channel smev, Message sent)
        {
            var doc = new XmlDocument();
            doc.LoadXml(smev.Channel.GetMessageContent(sent.GetContent("request.xml").LINK, null).Value.ReadToEnd());
            return doc;
        }
    }
}
