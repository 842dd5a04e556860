/*
 * Writes request files into the channel's queue folder and checks how the incoming message's
 * attachments are stored under the SMEV3PROD.CONTENT settings. The options are the database as
 * Base64, a folder plus a .url shortcut, unpacked zip entries, an upload service, or a file
 * fetched from S3. Receive opens and runs the channel, waits for acknowledgements, and returns the
 * one delivered message from the store. Text then reads its contents by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Allabex.RemoteMessaging;
using Ionic.Zip;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>Attachments of incoming requests (MTOM parts, files on FTP) as contents of the bus message, by storage type.</summary>
    public class ContentTests
    {
        /// <summary>
        /// The request's main XML, which response.xml is expected to contain.
        /// </summary>
        const string Content = "<PassportRequest xmlns=\"urn://example/passport/1.0.0\"><Number>1</Number></PassportRequest>";

        static Message Receive(Smev3Channel smev, string request)
        {
            var id = Guid.NewGuid().ToString();
            smev.Channel.Open();
            // The channel is running before the request file appears. WaitFor then polls until at
            // least one acknowledgement exists for this id.
            smev.Channel.Run();
            File.WriteAllText(Path.Combine(Smev3Channel.Queue, id + ".xml"), request);
            Smev3Channel.WaitFor(() => Smev3Channel.Acks(id).Length > 0);
            // Every acknowledgement for the id must be "true"; Distinct lets repeats pass as long
            // as none differs.
            Assert.Equal(new[] { "true" }, Smev3Channel.Acks(id).Distinct());
            // Single fails unless exactly one message was delivered.
            return smev.Store.FindMessage(smev.Delivered.Single());
        }

        static string Text(Smev3Channel smev, Message msg, string name) =>
            smev.Channel.GetMessageContent(msg.GetContent(name).LINK, null).Value.ReadToEnd();

        /// <summary>
        /// Builds an attachment element carrying a name, a MIME type and Base64 data.
        /// </summary>
        static string Attachment(string name, string mime, byte[] data) =>
            $"<attachment name=\"{name}\" mime=\"{mime}\">{Convert.ToBase64String(data)}</attachment>";

        [Fact]
        public void MtomPartIsKeptInTheDatabaseAsBase64()
        {
            using (var smev = new Smev3Channel())
            {
                var msg = Receive(smev, $"<request><content>{Content}</content>{Attachment("passport.txt", "text/plain", Encoding.UTF8.GetBytes("scan"))}</request>");

                // Contents appear in order, response.xml first, and by default the attachment is
                // stored as Base64 text.
                Assert.Equal(new[] { "response.xml", "passport.txt" }, msg.Contents.Select(c => c.Name));
                Assert.Equal("scan", Encoding.UTF8.GetString(Convert.FromBase64String(Text(smev, msg, "passport.txt"))));
                Assert.Contains(Content, Text(smev, msg, "response.xml"));
            }
        }

        [Fact]
        public void FtpAttachmentGoesToTheFileSystemWithAShortcut()
        {
            var uuid = Guid.NewGuid().ToString();
            // Files placed under FtpRoot/uuid are served by the FTP server, so the request can
            // name /scan.txt inside folder uuid.
            Directory.CreateDirectory(Path.Combine(AttachmentTests.FtpRoot, uuid));
            File.WriteAllText(Path.Combine(AttachmentTests.FtpRoot, uuid, "scan.txt"), "from ftp");
            var storage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var smev = new Smev3Channel(("SMEV3PROD.FTP.URL", AttachmentTests.FtpUrl), ("SMEV3PROD.CONTENT.STORAGE_TYPE", "FileSystem"), ("SMEV3PROD.CONTENT.STORAGE_DIR", storage)))
            {
                var msg = Receive(smev, $"<request><content>{Content}</content><FSAttachmentsList><FSAttachment><uuid>{uuid}</uuid>" +
                                        "<UserName>smev</UserName><Password>smev</Password><FileName>/scan.txt</FileName></FSAttachment></FSAttachmentsList></request>");

                var path = Path.Combine(storage, "IN", msg.Subject, uuid, "scan.txt");
                Assert.Equal("from ftp", File.ReadAllText(path));
                Assert.Equal($"[InternetShortcut]{Environment.NewLine}URL=file://{path}", Text(smev, msg, "scan.txt.url"));
            }
        }

        [Fact]
        public void ZippedPartIsUnpackedAndTheIgnoreMaskKeepsItsMatchesInTheDatabase()
        {
            var zip = new MemoryStream();
            using (var file = new ZipFile())
            {
                file.AddEntry("a.txt", Encoding.UTF8.GetBytes("first"));
                file.AddEntry("b.xml", Encoding.UTF8.GetBytes("<b/>"));
                file.Save(zip);
            }
            var storage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var smev = new Smev3Channel(("SMEV3PROD.CONTENT.UNPACK.ENABLED", "Yes"), ("SMEV3PROD.CONTENT.STORAGE_TYPE", "FileSystem"),
                ("SMEV3PROD.CONTENT.STORAGE_DIR", storage), ("SMEV3PROD.CONTENT.STORAGE_TYPE.IGNORE_MASK", "\\.xml$")))
            {
                var msg = Receive(smev, $"<request><content>{Content}</content>{Attachment("pack.zip", "application/zip", zip.ToArray())}</request>");

                // With unpacking on, each zip entry becomes its own content. a.txt goes to disk as
                // a.txt.url, while b.xml matches the ignore mask \.xml$ and stays in the database
                // as Base64.
                Assert.Equal(new[] { "response.xml", "a.txt.url", "b.xml" }, msg.Contents.Select(c => c.Name));
                Assert.Equal("<b/>", Encoding.UTF8.GetString(Convert.FromBase64String(Text(smev, msg, "b.xml"))));
                // Unpacked files lie one folder below the Subject folder, inside a folder named
                // after the zip.
                var boundaryDir = Directory.GetDirectories(Path.Combine(storage, "IN", msg.Subject)).Single();
                Assert.Equal("first", File.ReadAllText(Path.Combine(boundaryDir, "pack.zip", "a.txt")));
            }
        }
        [Fact]
        public void PartGoesToTheUploadServiceWithAShortcutToItsDownload()
        {
            // A random port from 18300 to 18799 makes clashes between runs less likely. The upload
            // service runs on a background thread, and WaitForPort waits until it is listening.
            var port = 18300 + new Random().Next(500);
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            new System.Threading.Thread(() => UploadService.Program.Main(new[] { folder, port.ToString() })) { IsBackground = true }.Start();
            Smev3Channel.WaitForPort(port);
            using (var smev = new Smev3Channel(("SMEV3PROD.CONTENT.STORAGE_TYPE", "UploadService"), ("SMEV3PROD.CONTENT.STORAGE_URL", $"http://127.0.0.1:{port}/UploadService")))
            {
                var msg = Receive(smev, $"<request><content>{Content}</content>{Attachment("passport.txt", "text/plain", Encoding.UTF8.GetBytes("uploaded"))}</request>");

                var shortcut = Text(smev, msg, "passport.txt.url");
                // Everything after the first "URL=" in the shortcut is taken as the download URL.
                var url = shortcut.Substring(shortcut.IndexOf("URL=", StringComparison.Ordinal) + 4);
                // The URL points at the upload service's DownloadFile handler, and downloading it
                // must return the uploaded text.
                Assert.StartsWith($"http://127.0.0.1:{port}/UploadService/UploadService.ashx/DownloadFile?fileLink=", url);
                using (var client = new System.Net.WebClient())
                    Assert.Equal("uploaded", client.DownloadString(url));
            }
        }
        [Fact]
        public void S3AttachmentIsDownloadedIntoTheDatabase()
        {
            var uuid = Guid.NewGuid().ToString();
            // The key uuid/scan.txt is the one the request names through uuid and FileName.
            AttachmentTests.S3Client().UploadFile($"{uuid}/scan.txt", new MemoryStream(Encoding.UTF8.GetBytes("from s3")));
            using (var smev = new Smev3Channel(("SMEV3PROD.HTTPS3.URL", AttachmentTests.S3Url), ("SMEV3PROD.HTTPS3.LOGIN", "smev"), ("SMEV3PROD.HTTPS3.PASSWORD", "smev")))
            {
                var msg = Receive(smev, $"<request><content>{Content}</content><FSAttachmentsList><FSAttachment><uuid>{uuid}</uuid>" +
                                        "<UserName>smev</UserName><Password>smev</Password><FileName>scan.txt</FileName></FSAttachment></FSAttachmentsList></request>");

                Assert.Equal("from s3", Encoding.UTF8.GetString(Convert.FromBase64String(Text(smev, msg, "scan.txt"))));
            }
        }

        [Fact]
        public void S3AttachmentFoundOnlyInTheBucketListingIsDownloaded()
        {
            var name = Guid.NewGuid() + ".txt";
            // Under another folder than the request names; "0" keeps it among the first keys listed.
            AttachmentTests.S3Client().UploadFile($"0/{name}", new MemoryStream(Encoding.UTF8.GetBytes("listed")));
            using (var smev = new Smev3Channel(("SMEV3PROD.HTTPS3.URL", AttachmentTests.S3Url), ("SMEV3PROD.HTTPS3.LOGIN", "smev"), ("SMEV3PROD.HTTPS3.PASSWORD", "smev")))
            {
                // Nothing is stored under this new uuid, so the channel has to find the file by
                // name in the bucket listing; the unique name keeps other files from matching.
                var msg = Receive(smev, $"<request><content>{Content}</content><FSAttachmentsList><FSAttachment><uuid>{Guid.NewGuid()}</uuid>" +
                                        $"<UserName>smev</UserName><Password>smev</Password><FileName>{name}</FileName></FSAttachment></FSAttachmentsList></request>");

                Assert.Equal("listed", Encoding.UTF8.GetString(Convert.FromBase64String(Text(smev, msg, name))));
            }
        }
    }
}
