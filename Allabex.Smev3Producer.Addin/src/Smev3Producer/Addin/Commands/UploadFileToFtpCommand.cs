/*
 * Uploads a file named by an incoming command message to FTP and answers with a reply message.
 * Execute loads the message, marks it RECEIVING and saves it, then ReceiveMessage validates it and
 * builds share credentials for UNC paths. It uploads through the FtpAdapter, sets the final status
 * and saves the message even on failure. The reply carries the upload's FTP directory and an empty
 * sign hash, and Execute disposes the input message and returns the reply's link.
 */
using Allabex.RemoteMessaging.Properties;
using Allabex.RemoteMessaging;
using System;
using System.IO;
using Allabex.RemoteMessaging.Services.Channels;
using Smev3Producer.Addin.Adapters;
using Allabex.RemoteMessaging.Commands;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Log;
using System.Net;
using System.Collections.Generic;
using Allabex.RemoteMessaging.Adapters;

namespace Smev3Producer.Addin.Commands
{
    /// <summary>
    /// Команда приема отправленного сообщения для передачи потребителю.
    /// </summary>
    public class UploadFileToFtpCommand : MessageReceiverBase<ServiceChannel>, IMessageCommand, IDisposable
    {
        public const string NAME = "UploadFileToFtp";

        IMessageService service;
        ServiceChannel channel;

        FtpAdapter ftpAdapter;

        List<NetworkConnection> networkConnections = new List<NetworkConnection>();

        #region Конструкторы и методы

        public UploadFileToFtpCommand(IMessageService service, ServiceChannel channel)
            : base(channel)
        {
            if (service == null)
                throw new ArgumentNullException("service");

            this.service = service;
            this.channel = channel;

            ftpAdapter = new FtpAdapter(service, channel);
            // Progress is logged only when the reported file size is positive.
            ftpAdapter.UploadProgress += (s, e) =>
            {
                if (e.FileSize > 0)
                    LogTrace($"Загрузка на Ftp файла \"{e.FileName}\": {e.Percent}%");
            };
        }

        /// <summary>
        /// Возвращает имя команды.
        /// </summary>
        public string Name
        {
            get { return NAME; }
        }

        /// <summary>
        /// Получает сообщение и обрабатывает его.
        /// </summary>
        /// <param name="msg">Сообщение, которое необходимо обработать.</param>
        /// <param name="reliable">Идентификатор, определяющий надежный обмен сообщением.</param>
        /// <returns>Результирующее сообщение или пустая ссылка null.</returns>
        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            FtpUploadResult result;

            try
            {
                // Данные из параметров команды --->
                MessageValidator.CheckCommandMessage(channel.GetInfo(), msg);

                if (msg.Name != Name)
                    throw new MessageException(string.Format("Неправильное имя \"{0}\" сообщения.", msg.Name));

                NetworkCredential domainCredential = null;

                var filePath = msg.GetProperty("FileName").Value;
                // A path that starts with two backslashes is treated as a network share.
                // Credentials are built only when Share.Login is non-blank; otherwise null is
                // passed to the upload.
                if (filePath.StartsWith("\\\\"))
                {
                    var login = msg.GetProperty("Share.Login").Value;
                    var password = msg.GetProperty("Share.Password").Value;
                    if (!string.IsNullOrWhiteSpace(login))
                        domainCredential = new NetworkCredential(login, password);
                }

                result = ftpAdapter.UploadFile(filePath, domainCredential, reliable, null, null);

                // Any Async value other than true yields DELIVERED.
                if (msg.Async == true)
                    msg.SetStatus("COMPLETED", "Загружено: 100%");
                else
                    msg.SetStatus("DELIVERED", "Загружено: 100%");
            }
            catch (Exception ex)
            {
                // The full exception text becomes the status detail before the exception is
                // rethrown, and the finally block saves the message in both outcomes.
                msg.SetStatus("ERROR", ex.ToString());
                throw;
            }
            finally
            {
                Channel.SaveMessage(msg);
            }
            
            // Создание результирующего сообщения ---> 

            var resp = new Message("OUT", "RESPONSE", "COMMAND");

            resp.Name = NAME;

            // The reply is saved once before its properties, which are built from resp.LINK, are
            // created. It is saved again after they are added.
            Channel.SaveMessage(resp);

            // result is read only here, after the try block has succeeded, because any failure
            // inside it rethrows.
            var prop = new MessageProperty(resp.LINK)
            {
                Name = "File.FtpDir",
                Value = result.FtpDir,
            };
            resp.AddNewProperty(prop);

            prop = new MessageProperty(resp.LINK)
            {
                Name = "File.SignHash",
                Value = "",
            };
            resp.AddNewProperty(prop);

            Channel.SaveMessage(resp);

            // <-- Создание результирующего сообщения

            return resp;
        }

        /// <summary>
        /// Выполняет команду указанного канала.
        /// </summary>
        /// <param name="channel">Канал обмена сообщениями, в котором выполняется команда.</param>
        /// <param name="msgLink">Связь с сообщением, которое необходимо обработать.</param>
        /// <param name="reliable">Идентификатор, определяющий надежный обмен сообщением.</param>
        /// <param name="args">Параметры команды.</param>
        /// <returns>Связь с результирующим сообщением или пустая ссылка null.</returns>
        public int? Execute(IChannelRuntime channel, int msgLink, ReliableToken reliable, params object[] args)
        {
            var message = Channel.GetMessage(msgLink, reliable);

            // RECEIVING is persisted before processing starts, and ReceiveMessage later overwrites
            // it with the final status.
            message.SetStatus("RECEIVING");

            Channel.SaveMessage(message, reliable);

            Message respMsg;
            try
            {
                respMsg = ReceiveMessage(message, reliable);
            }
            finally
            {
                // The input message is disposed whether or not processing throws, and any
                // exception still reaches the caller.
                message.Dispose();
            }

            if (respMsg == null)
                return null;
            else
                return respMsg.DisposeGetLink();
        }

        /// <summary>
        /// Освобождает управляемые ресурсы.
        /// </summary>
        public void Dispose()
        {
            service = null;
            channel = null;

            // The channel field is cleared above, so a later ReceiveMessage would fail at
            // channel.GetInfo().
            ftpAdapter.Dispose();
        }

        #endregion
    }
}
