/*
 * Bundles the channel info, message data adapter and logger into one holder. The constructor
 * rejects a null for any of them with ArgumentNullException, and the public readonly fields stay
 * fixed after construction.
 */
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Messages;
using System;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    public class DataAdapter
    {
        public readonly ILogger _logger;
        public readonly MessageDataAdapter _dataAdapter;
        public readonly ChannelInfo _channelInfo;

        public DataAdapter(ChannelInfo channelInfo, MessageDataAdapter dataAdapter, ILogger logger)
        {
            _channelInfo = channelInfo ?? throw new ArgumentNullException(nameof(channelInfo));
            _dataAdapter = dataAdapter ?? throw new ArgumentNullException(nameof(dataAdapter));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
    }
}
