/*
 * Passes outgoing transport messages to the hub connections and records delivery results back in
 * message storage. ReadToSend reports whether any hub connection exists, and SendMessages forwards
 * a batch to the bus. AckSendedMessages takes the reported statuses and, for messages this channel
 * sent, writes COMPLETED or ERROR through the data adapter. It traces any message it could not
 * classify.
 */
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Adapters;
using Allabex.Smev4Podd.Addin.Hubs;
using Allabex.Smev4Podd.Addin.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.Smev4Podd.Addin
{
    public class MessageSender
    {
        private readonly RemoteMessaging.Services.Channels.ChannelInfo _channelInfo;
        private readonly IHubConnectionManager _connectionManager;
        private readonly IDataAdapter _dataAdapter;
        private readonly ILogger _logger;

        public MessageSender(RemoteMessaging.Services.Channels.ChannelInfo channelInfo, IHubConnectionManager connectionManager,
                                        IDataAdapter dataAdapter, ILogger logger)
        {
            _channelInfo = channelInfo ?? throw new ArgumentNullException(nameof(channelInfo));
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            _dataAdapter = dataAdapter ?? throw new ArgumentNullException(nameof(dataAdapter));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// True as long as at least one hub connection is registered.
        /// </summary>
        public bool ReadToSend => _connectionManager.HasConnection;

        public void SendMessages(IEnumerable<TransportMessage> messages)
        {
            _connectionManager.SendMessagesToBus(messages);
        }

        public void AckSendedMessages(IEnumerable<TransportMessage> messages)
        {
            if (messages.Count() > 0)
            {
                var virtAddress = _channelInfo.VirtAddress;
                // Only messages whose From equals the channel's virtual address are acknowledged.
                // This query is lazy and runs again for each status filter below.
                var messagesFromMe = messages.Where(msg => msg.From == virtAddress);
                // Status matching is exact and case-sensitive.
                var completeds = messagesFromMe.Where(msg => msg.Status == "COMPLETED")
                                               .ToList();

                if (completeds.Count > 0)
                {
                    _logger.LogTrace($"Завершенных сообщений: {completeds.Count} [{string.Join(",", completeds.Select(msg => msg.LINK.ToString()))}]");
                    foreach (var msg in completeds)
                    {
                        // The header is looked up by LINK and updated with no error text.
                        var header = _dataAdapter.GetMessageHeader(msg.LINK);
                        _dataAdapter.SetStatus(header, "COMPLETED", null);
                    }
                }

                var errors = messagesFromMe.Where(msg => msg.Status == "ERROR")
                                           .ToList();
                if (errors.Count > 0)
                {
                    _logger.LogTrace($"Ошибочных сообщений:{errors.Count} [{string.Join(",", errors.Select(msg => msg.LINK.ToString()))}]");
                    foreach (var msg in errors)
                    {
                        var header = _dataAdapter.GetMessageHeader(msg.LINK);
                        // The message's Error text is stored along with the ERROR status.
                        _dataAdapter.SetStatus(header, "ERROR", msg.Error);
                    }
                }

                // Example: LINK 1 from this channel COMPLETED, LINK 2 from this channel ERROR and
                // LINK 3 from another sender COMPLETED give completeds [1], errors [2] and unknown
                // [3]. Unknown also keeps messages with any other status.
                var unknown = messages.ToList();
                unknown.RemoveAll(msg => completeds.Select(m => m.LINK).Contains(msg.LINK));
                unknown.RemoveAll(msg => errors.Select(m => m.LINK).Contains(msg.LINK));
                if (unknown.Count > 0)
                {
                    _logger.LogTrace($"Неизвестных сообщений:{unknown.Count} [{string.Join(",", unknown.Select(msg => msg.LINK))}]");
                }
            }
        }
    }
}
