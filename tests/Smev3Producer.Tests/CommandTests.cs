/*
 * Sends command-type messages straight to the producer channel's Receive. UploadFileToFtp copies a
 * local file into a new FTP folder and replies with that folder, while an unknown command name
 * throws and leaves the message in error status.
 */
using System;
using System.IO;
using Allabex.RemoteMessaging;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>Command messages to the channel: UploadFileToFtp and an unknown name.</summary>
    public class CommandTests
    {
        /// <summary>
        /// The message must be saved before properties can be tied to its LINK, and saved again to
        /// keep them; the reread copy is what Receive gets.
        /// </summary>
        static Message Command(Smev3Channel smev, string name, params (string Name, string Value)[] properties)
        {
            var msg = new Message("OUT", "REQUEST", MessageConstants.TYPE_COMMAND) { To = "SMEV3", From = "PRODUCER", Name = name };
            smev.Channel.SaveMessage(msg);
            foreach (var p in properties) msg.AddNewProperty(new MessageProperty(msg.LINK) { Name = p.Name, Value = p.Value });
            smev.Channel.SaveMessage(msg);
            return smev.Channel.GetMessage(msg.LINK);
        }

        [Fact]
        public void UploadFileToFtpPutsTheFileInANewFolderAndAnswersWithIt()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "to the exchange's FTP");
            using (var smev = new Smev3Channel(("SMEV3PROD.FTP.URL", AttachmentTests.FtpUrl), ("SMEV3PROD.FTP.LOGIN", "smev"), ("SMEV3PROD.FTP.PASSWORD", "smev")))
            {
                smev.Channel.Open();
                // FileName is a local path, and the file keeps its name inside the new FTP folder.
                var msg = Command(smev, "UploadFileToFtp", ("FileName", file));

                var reply = smev.Channel.Receive(msg, new ReliableToken());

                // File.FtpDir is relative to the FTP root, so combining it with FtpRoot finds the
                // uploaded file.
                var dir = reply.GetProperty("File.FtpDir").Value;
                Assert.Equal(("UploadFileToFtp", MessageConstants.TYPE_COMMAND), (reply.Name, reply.Type));
                Assert.Equal("to the exchange's FTP", File.ReadAllText(Path.Combine(AttachmentTests.FtpRoot, dir, Path.GetFileName(file))));
                // After a successful command the original message is marked DELIVERED.
                Assert.Equal("DELIVERED", smev.Channel.GetMessage(msg.LINK).Status.Value);
            }
        }

        [Fact]
        public void UnknownCommandEndsInErrorWithTheHostsText()
        {
            using (var smev = new Smev3Channel())
            {
                smev.Channel.Open();
                var msg = Command(smev, "Reboot");

                var error = Assert.Throws<InvalidOperationException>(() => smev.Channel.Receive(msg, new ReliableToken()));

                // The exception text is the unknown-command template filled with "Reboot", and the
                // message status becomes STATUS_ERROR.
                Assert.Equal(string.Format(MessageConstants.ERROR_UNKNOWN_COMMAND_MESSAGE_TEMPLATE, "Reboot"), error.Message);
                Assert.Equal(MessageConstants.STATUS_ERROR, smev.Channel.GetMessage(msg.LINK).Status.Value);
            }
        }
    }
}
