/*
 * Drives a self-rescheduling timer that takes a batch of messages on each tick, converts them into
 * transport messages marked SENDING and pushes them to the internal bus through the hub connection
 * manager. Start reads the interval and batch settings from the channel. Because AutoReset is off,
 * the timer fires once per start, and each tick restarts it in its finally block while Started is
 * still set. Stop and OnCancel clear Started before stopping the timer, so a tick that is already
 * running schedules nothing further. Failures are logged and recorded as the channel status Error.
 */
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Channels;
using Allabex.Smev4Podd.Addin.Hubs;
using Allabex.Smev4Podd.Addin.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Allabex.Smev4Podd.Addin
{
    /// <summary>
    /// Передатчик сообщений в ведомственную ИС (ВИС).
    /// </summary>
    public class MessageProcessor : IDisposable
    {
        private readonly ChannelInfo _channelInfo;
        private readonly IChannelStatus _channelStatus;
        private readonly IHubConnectionManager _connectionManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Fires once per start; SendMessages restarts it, which keeps ticks from overlapping.
        /// </summary>
        private readonly Timer _queryTimer;

        private TimeSpan _interval;
        private string virtAddress;
        private int _portion;
        private bool _disposed = false;        

        public MessageProcessor(ChannelInfo channelInfo, IChannelStatus channelStatus, IHubConnectionManager connectionManager, ILogger logger)
        {
            _channelInfo = channelInfo ?? throw new ArgumentNullException("channelInfo");
            _channelStatus = channelStatus ?? throw new ArgumentNullException("channelStatus");
            _connectionManager = connectionManager ?? throw new ArgumentNullException("connectionManager");
            _logger = logger ?? throw new ArgumentNullException("logger");

            _queryTimer = new Timer() { AutoReset = false };
            // With no SynchronizingObject, Elapsed is raised on a thread-pool thread, so
            // SendMessages runs off the caller's thread.
            _queryTimer.Elapsed += (s, e) => SendMessages();
        }

        /// <summary>
        /// Запуск приемо-передачи сообщений.
        /// </summary>
        public bool Started { get; private set; }

        /// <summary>
        /// Запуск приемо-передачи сообщений.
        /// </summary>
        public void Start()
        {
            // A second Start while running is ignored, so changes to the channel's message
            // settings take effect only after Stop and another Start.
            if (Started) return;
            this.virtAddress = _channelInfo.VirtAddress;
            _interval = _channelInfo.MessageSettings.ScanInterval;
            _portion = _channelInfo.MessageSettings.ScanPortion;
            // Timer.Interval must be greater than zero, so a zero ScanInterval makes this throw;
            // Started is set only after it, so a later Start tries again.
            _queryTimer.Interval = _interval.TotalMilliseconds;
            Started = true;
            _queryTimer.Start();
        }

        /// <summary>
        /// Остановка передачи сообщений.
        /// </summary>
        public void Stop()
        {
            this.OnCancel();
        }

        /// <summary>
        /// Отмена выполняемой задачи.
        /// </summary>
        public void OnCancel()
        {
            // Order matters: clearing Started first means a tick in progress sees the cleared flag
            // in its finally block and does not restart the timer.
            Started = false;
            _queryTimer.Stop();
        }

        private void SendMessages()
        {
            // Guards against a tick that was already queued when Stop ran.
            if (!Started) return;
            var success = false;
            try
            {
                _logger.LogInfo("Поиск новых сообщений...");
                var messages = new List<Message>();

                if (messages.Count > 0)
                {
                    _logger.LogTrace(string.Format("Найдено новых сообщений: {0}", messages.Count));
                    var transMsgs = messages.Select(msg =>
                    {
                        var tm = ToTrans(msg);
                        // Replaces whatever status ToTrans copied from the source message.
                        tm.Status = "SENDING";
                        return tm;
                    }).ToList();

                    bool isSend = SendMessages(transMsgs);
                    if (isSend)
                    {
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(new ExceptionWrapper(e));
                // Only exceptions from outside the bus send reach this catch, because the inner
                // SendMessages catches its own; they become the channel's Error.
                _channelStatus.Error = e;
            }
            finally
            {
                if (Started)
                {
                    // After a successful send the next tick comes after 1 ms, so further batches
                    // drain quickly. After a failure, a missing connection or an empty batch it
                    // waits the full scan interval, e.g. 30000 ms for a ScanInterval of 00:00:30.
                    if (success)
                        _queryTimer.Interval = 1;
                    else
                        _queryTimer.Interval = _interval.TotalMilliseconds;
                    _queryTimer.Start();
                }
            }
        }

        private bool SendMessages(List<TransportMessage> messages)
        {
            // Without a hub connection the batch is discarded for this tick, and returning false
            // makes the caller wait a full interval.
            if (!_connectionManager.HasConnection)
                return false;
            try
            {
                _connectionManager.SendMessagesToBus(messages);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(new ExceptionWrapper(e));
                return false;
            }
        }

        private static TransportMessage ToTrans(Message msg)
        {
            var tm = new TransportMessage
            {
                LINK = msg.LINK,
                From = msg.From,
                To = msg.To,
                Status = msg.Status.Value,
            };
            // Error text is copied only for error statuses; otherwise Error is left unset.
            if (msg.Status.IsError)
                tm.Error = msg.Status.Info;
            return tm;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Освобождает неуправляемые и управляемые ресурсы, используемые объектом <see cref="MessageProcessor"/>.
        /// </summary>
        /// <param name="disposing"><see cref="bool"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // The finalizer path skips the timer because it may already have been finalized.
            if (disposing)
                _queryTimer.Dispose();

            _disposed = true;
        }
        /// <summary>
        /// Сборщик мусора уничтожает экземпляр класса <see cref="MessageProcessor"/>.
        /// </summary>
        ~MessageProcessor()
        {
            Dispose(false); 
        }

        #endregion //IDisposable Members
    }
}
