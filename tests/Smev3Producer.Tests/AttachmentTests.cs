/*
 * Sends an answer message through the producer channel and checks where its attachments end up:
 * files on the local FTP server under FtpRoot, MTOM parts in the saved response body, one zip with
 * a detached signature, or an S3 bucket. Send builds the answer from named properties and lets the
 * channel process it. Request loads the request.xml content the channel produced, and the tests
 * query it by local name, so namespaces don't matter.
 */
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
        /// <summary>
        /// FtpRoot is the folder the FTP server serves, which lets tests read uploaded files
        /// straight from disk.
        /// </summary>
        internal const string S3Url = "http://127.0.0.1:5055/smev/";
        internal const string FtpUrl = "ftp://127.0.0.1:2121/", FtpRoot = "/tmp/smev3-ftp";

        [Fact]
        public void RefAttachmentGoesToFtpWithItsHeaderInTheSendResponseRequest()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "scan of the passport");
            // Giving the channel an FTP address and login makes it put reference attachments on
            // the FTP server.
            using (var smev = new Smev3Channel(("SMEV3PROD.FTP.URL", FtpUrl), ("SMEV3PROD.FTP.LOGIN", "smev"), ("SMEV3PROD.FTP.PASSWORD", "smev")))
            {
                smev.Channel.Open();
                // {REF_ATTACHMENT} takes a file path and {REF_ATTACHMENT_TEXT} takes the contents
                // themselves. The text after the underscore becomes the file name.
                var sent = Send(smev, ("{REF_ATTACHMENT}_passport.txt", file), ("{REF_ATTACHMENT_TEXT}_note.txt", "a note"));

                var request = Request(smev, sent);
                // There is one RefAttachmentHeader per attachment, in the order given, and each
                // uuid names the FTP folder that holds the file.
                var uuids = request.SelectNodes("//*[local-name()='RefAttachmentHeader']/*[local-name()='uuid']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                Assert.Equal(2, uuids.Length);
                Assert.Equal("scan of the passport", File.ReadAllText(Path.Combine(FtpRoot, uuids[0], "passport.txt")));
                Assert.Equal("a note", File.ReadAllText(Path.Combine(FtpRoot, uuids[1], "note.txt")));
                // SelectSingleNode takes the first header, the passport .txt file, whose MIME type
                // is text/plain.
                Assert.Equal("text/plain", request.SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='MimeType']").InnerText);
            }
        }

        [Fact]
        public void MtomAnswerCarriesThePartsWithTheHashAndMimePlacedInTheXmlAttachment()
        {
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                // {IS_MTOM} sends the attachments as MTOM parts. After escapes, the placement
                // value reads desc.xml\doc.txt\Hash\\\Mime, and the test expects desc.xml's Hash
                // and Mime elements to be filled from doc.txt.
                var sent = Send(smev, ("{IS_MTOM}", ""), ("{REF_ATTACHMENT_TEXT}_doc.txt", "document"),
                    ("{REF_ATTACHMENT_TEXT}_desc.xml", "<desc><Hash/><Mime/></desc>"), ("{PLACE_ATTACH_ATT_TO_XML}", "desc.xml\\doc.txt\\Hash\\\\\\Mime"));

                var request = Request(smev, sent);
                var ids = request.SelectNodes("//*[local-name()='AttachmentHeader']/*[local-name()='contentId']").Cast<XmlNode>().Select(n => n.InnerText);
                // Content ids are the file names, and doc.txt comes before desc.xml.
                Assert.Equal(new[] { "doc.txt", "desc.xml" }, ids);
                // The whole MTOM body is saved under Responses, named by the message's Subject.
                // The expected hash is Base64 of SHA-256 over the UTF-8 bytes of "document".
                var body = File.ReadAllText(Path.Combine(Smev3Channel.Responses, sent.Subject + ".xml"));
                var hash = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("document")));
                Assert.Contains("Content-ID: <doc.txt>", body);
                Assert.Contains("document", body);
                Assert.Contains($"<desc><Hash>{hash}</Hash><Mime>text/plain</Mime></desc>", body);
            }
        }

        [Fact]
        public void HashesAndMimesOfSeveralAttachmentsFillElementsOfTheSameNameInTurn()
        {
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                // The entries are separated by |, and each one fills the next Hash and Mime pair
                // in document order: doc.txt fills the first File, scan.pdf the second. MIME
                // follows the extension, so .pdf gives application/pdf.
                var sent = Send(smev, ("{IS_MTOM}", ""), ("{REF_ATTACHMENT_TEXT}_doc.txt", "document"), ("{REF_ATTACHMENT_TEXT}_scan.pdf", "scan"),
                    ("{REF_ATTACHMENT_TEXT}_desc.xml", "<desc><File><Hash/><Mime/></File><File><Hash/><Mime/></File></desc>"),
                    ("{PLACE_ATTACH_ATT_TO_XML}", "desc.xml\\doc.txt\\Hash\\\\\\Mime|desc.xml\\scan.pdf\\Hash\\\\\\Mime"));

                var body = File.ReadAllText(Path.Combine(Smev3Channel.Responses, sent.Subject + ".xml"));
                string Hash(string text) => Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
                Assert.Contains($"<desc><File><Hash>{Hash("document")}</Hash><Mime>text/plain</Mime></File><File><Hash>{Hash("scan")}</Hash><Mime>application/pdf</Mime></File></desc>", body);
            }
        }

        [Fact]
        public void PackedAnswerGoesToFtpAsOneZipWithTheSignatureOfTheNamedFile()
        {
            using (var smev = new Smev3Channel(("SMEV3PROD.FTP.URL", FtpUrl), ("SMEV3PROD.FTP.LOGIN", "smev"), ("SMEV3PROD.FTP.PASSWORD", "smev")))
            {
                smev.Channel.Open();
                // {PACK_NAME} packs the attachments into docs.zip, {SIGN_NAME} names the file
                // whose signature is added, and {REF_ATTACHMENT_BASE64} takes Base64 contents,
                // here the bytes 1, 2, 3.
                var sent = Send(smev, ("{PACK_NAME}", "docs"), ("{SIGN_NAME}", "doc.txt"),
                    ("{REF_ATTACHMENT_TEXT}_doc.txt", "document"), ("{REF_ATTACHMENT_BASE64}_raw.bin", Convert.ToBase64String(new byte[] { 1, 2, 3 })));

                var uuid = Request(smev, sent).SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='uuid']").InnerText;
                using (var zip = Ionic.Zip.ZipFile.Read(Path.Combine(FtpRoot, uuid, "docs.zip")))
                {
                    // The attachments come first in the order given, and the signature of doc.txt
                    // comes last.
                    Assert.Equal(new[] { "doc.txt", "raw.bin", "doc.txt.sig" }, zip.Entries.Select(e => e.FileName));
                    var signature = new MemoryStream();
                    zip["doc.txt.sig"].Extract(signature);
                    // The .sig entry holds Base64 text of a detached CMS signature over
                    // "document". CheckSignature(true) verifies only the signature, not the
                    // certificate chain.
                    var cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(System.Text.Encoding.UTF8.GetBytes("document")), true);
                    cms.Decode(Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(signature.ToArray())));
                    cms.CheckSignature(true);
                }
            }
        }

        [Fact]
        public void AnswerWithS3SetGoesToTheBucket()
        {
            // With the HTTP S3 settings, the attachment is stored in the bucket under the key
            // uuid/file name.
            using (var smev = new Smev3Channel(("SMEV3PROD.HTTPS3.URL", S3Url), ("SMEV3PROD.HTTPS3.LOGIN", "smev"), ("SMEV3PROD.HTTPS3.PASSWORD", "smev")))
            {
                smev.Channel.Open();
                var sent = Send(smev, ("{REF_ATTACHMENT_TEXT}_doc.txt", "in the bucket"));

                var uuid = Request(smev, sent).SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='uuid']").InnerText;
                using (var file = S3Client().DownloadFile($"{uuid}/doc.txt"))
                    Assert.Equal("in the bucket", new StreamReader(file.ResponseStream).ReadToEnd());
            }
        }

        /// <summary>The project's own S3 client over the S3 stand-in (moto's server, see .ci/run).</summary>
        internal static Microservices.Smev3Channels.HttpS3API.HttpS3Client S3Client() =>
            new Microservices.Smev3Channels.HttpS3API.HttpS3Client(new Microservices.Smev3Channels.HttpS3API.HttpS3Config { ServiceURL = S3Url, Login = "smev", Password = "smev" });

        /// <summary>
        /// The message is saved once to get its LINK, then {TO} and the given properties are tied
        /// to that LINK and saved again, and the primary XML content is stored. Receive then
        /// processes the message, and the reread copy carries the contents and Subject the channel
        /// set.
        /// </summary>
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
            // Reads the whole request.xml content of the reread message into one string.
            doc.LoadXml(smev.Channel.GetMessageContent(sent.GetContent("request.xml").LINK, null).Value.ReadToEnd());
            return doc;
        }
    }
}
