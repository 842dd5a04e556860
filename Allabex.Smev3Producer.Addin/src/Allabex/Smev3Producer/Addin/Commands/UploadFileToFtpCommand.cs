/*
 * Command handler that uploads the file named in an incoming message through FtpAdapter and
 * answers with a response message carrying the FTP directory. Execute loads the message by link,
 * marks it RECEIVING and passes it to ReceiveMessage. ReceiveMessage validates the message,
 * uploads the file, sets the final status and saves the message whether or not it fails, then
 * builds and saves the response. Upload progress from the adapter goes to the trace log.
 */
using System;
using System.Net;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Commands;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Producer.Addin.Adapters;

namespace Allabex.Smev3Producer.Addin.Commands
{
    public class UploadFileToFtpCommand : MessageReceiverBase<ServiceChannel>, IMessageCommand, IDisposable
    {
        public const string NAME = "UploadFileToFtp";

        private IMessageService service;
        private ServiceChannel channel;
        private FtpAdapter ftpAdapter;

        #region IMessageCommand

        public UploadFileToFtpCommand(IMessageService service, ServiceChannel channel)
            : base(channel)
        {
            if (service == null) throw new ArgumentNullException("service");
            this.service = service;
            this.channel = channel;
            ftpAdapter = new FtpAdapter(service, channel);
            // Percent is logged only when tracing is on and the adapter reports a positive file
            // size.
            ftpAdapter.UploadProgress += (s, e) =>
            {
                if (this.channel.IsTrace && e.FileSize > 0) LogTrace(string.Format("Загрузка на Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
            };
        }

        private System.Collections.Generic.List<RemoteMessaging.Adapters.NetworkConnection> networkConnections = new System.Collections.Generic.List<RemoteMessaging.Adapters.NetworkConnection>();

        public string Name
        {
            get { return NAME; }
        }

        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            FtpUploadResult result;
            try
            {
                MessageValidator.CheckCommandMessage(channel.GetInfo(), msg);
                // Beyond the channel-level check, the name must equal NAME; otherwise the
                // MessageException ends in status ERROR.
                if (msg.Name != Name) throw new MessageException(string.Format("Неправильное имя \"{0}\" сообщения.", msg.Name));

                //Загрузка файла
                NetworkCredential domainCredential = null;
                string filePath = msg.GetProperty("FileName").Value;
                // A path starting with two backslashes is a UNC share path, so share credentials
                // are read from the message; a blank login leaves the credentials null.
                if (filePath.StartsWith(@"\\"))
                {
                    string login = msg.GetProperty("Share.Login").Value;
                    string password = msg.GetProperty("Share.Password").Value;
                    if (!string.IsNullOrWhiteSpace(login)) domainCredential = new NetworkCredential(login, password);
                }
                result = ftpAdapter.UploadFile(filePath, domainCredential, reliable);

                // Asynchronous messages end as COMPLETED, synchronous ones as DELIVERED.
                if (msg.Async) msg.SetStatus("COMPLETED", "Загружено: 100%");
                else msg.SetStatus("DELIVERED", "Загружено: 100%");
            }
            catch (Exception x)
            {
                // The full exception text goes into the status before rethrowing, and the finally
                // block saves the message in both outcomes.
                msg.SetStatus("ERROR", x.ToString());
                throw;
            }
            finally
            {
                base.Channel.SaveMessage(msg);
            }

            //Response
            Message resp = new Message("OUT", "RESPONSE", "COMMAND");
            resp.Name = NAME;
            // The response is saved once before its properties are built from resp.LINK, then
            // saved again with them; File.SignHash is always empty.
            base.Channel.SaveMessage(resp);

            MessageProperty prop = new MessageProperty(resp.LINK) { Name = "File.FtpDir", Value = result.FtpDir };
            resp.AddNewProperty(prop);
            prop = new MessageProperty(resp.LINK) { Name = "File.SignHash", Value = "" };
            resp.AddNewProperty(prop);
            base.Channel.SaveMessage(resp);

            return resp;
        }

        public int? Execute(IChannelRuntime channel, int msgLink, ReliableToken reliable, params object[] args)
        {
            Message msg = base.Channel.GetMessage(msgLink, reliable);
            msg.SetStatus("RECEIVING");
            base.Channel.SaveMessage(msg, reliable);
            Message respMsg;
            // The request message is disposed even when ReceiveMessage throws; the exception still
            // reaches the caller.
            try { respMsg = ReceiveMessage(msg, reliable); }
            finally { msg.Dispose(); }
            return respMsg?.GetLinkAndDispose();
        }

        #endregion IMessageCommand

        #region IDisposable

        public void Dispose()
        {
            service = null;
            channel = null;
            ftpAdapter.Dispose();
        }

        #endregion IDisposable
    }
}
