/*
 * Runs the SMEV4PODD channel inside the messaging host. The constructor reads settings from the
 * channel properties, takes a reliable token tied to disposal, and creates the adapter and message
 * receiver. Each incoming message is handed to the receiver, after which polling for SMEV messages
 * may start.
 */
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Adapters;
using Allabex.Smev4Podd.Addin.Configuration;
using System;

namespace Allabex.Smev4Podd.Addin
{
    public class ServiceChannel : WebappRutimeBase
    {
        private MessageReceiver _messageReceiver;
        private Smev4PoddAdapter _adapter;
        private ReliableToken _cancelToken;

        public bool IsTrace;

        private readonly Smev4PoddSettings _settings;
        private readonly ILogger _logger;

        public ServiceChannel(IMessageService service, ChannelHostBase channel) : base(service, channel)
        {
            _settings = new Smev4PoddSettings(this.Info.Properties);

            _cancelToken = GetReliableToken(CancelToken.CancelEvent.Disposing);
            _adapter = new Smev4PoddAdapter();
            _logger = MessageService.Logger;
            _messageReceiver = new MessageReceiver(this, this.Info, _logger);

            SetAdapterParameters(_adapter);
        }

        public override void Open()
        {
            base.Open();

            // Tracing is on only for the exact, case-sensitive LogLevel text TRACE.
            IsTrace = "TRACE".Equals(this.ChannelSettings.LogLevel);

            // Replaces the adapter created in the constructor with a fresh instance.
            _adapter = new Smev4PoddAdapter();

            this.IsOpened = true;
        }

        protected override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            var resMsg = _messageReceiver.SendMessageToSmevAgent(msg.LINK, reliable);

            // Polling starts only when the receiver reports it is started and has returned a
            // result. It uses the scan interval and the disposal-bound token.
            if (_messageReceiver.IsStarted && resMsg != null)
                _messageReceiver.StartRequestSmevMessages(_settings.ScanInterval, _cancelToken);

            return resMsg;
        }

        public void RereadMessage(Message msg, ReliableToken reliable)
        {
            var dbMsg = this.THIS.GetMessage(msg.LINK, reliable);
            // Copies the stored state into the caller's message, then disposes the loaded copy.
            DomainObjectConverter.CloneTo(dbMsg, msg);
            dbMsg.Dispose();

        }
        private void SetAdapterParameters(Smev4PoddAdapter adapter)
        {
        }
    }
}
