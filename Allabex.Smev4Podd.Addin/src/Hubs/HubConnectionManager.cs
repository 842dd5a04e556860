/*
 * Tracks live hub connections by connection id and sends log records, transport messages and
 * status snapshots out to every connection's client, tracing each broadcast first. The concurrent
 * dictionary lets connections be added, looked up and removed while a broadcast enumerates them.
 */
using Allabex.RemoteMessaging.Services.Logging;
using Allabex.Smev4Podd.Addin.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.Smev4Podd.Addin.Hubs
{
    public class HubConnectionManager : IHubConnectionManager
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<string, IHubConnection> _connections;

        public HubConnectionManager(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _connections = new ConcurrentDictionary<string, IHubConnection>();
        }

        public virtual bool HasConnection => _connections.Count > 0;

        public virtual void AddConnection(IHubConnection connection)
        {
            // TryAdd ignores a second connection whose id is already present, keeping the first
            // one.
            _connections.TryAdd(connection.ConnectionId, connection);
        }

        public virtual bool TryGetConnection(string connectionId, out IHubConnection connection)
        {
            return _connections.TryGetValue(connectionId, out connection);
        }

        public virtual bool TryRemoveConnection(string connectionId, out IHubConnection connection)
        {
            return _connections.TryRemove(connectionId, out connection);
        }

        public virtual void SendLogToBus(IDictionary<string, object> record)
        {
            // Returns before building the trace text when there are no connections. The other two
            // broadcasts still log in that case, and their Select simply calls nothing.
            if (_connections.Count == 0) return;

            _logger.LogTrace("Hub.SendLogToBus(record)" + Environment.NewLine + record.ToLogString());
            // ToList runs the lazy Select, so ReceiveLog is called for each connection.
            var tasks = _connections.Values.Select(conn => conn.Client.ReceiveLog(record)).ToList();
        }

        public void SendMessagesToBus(IEnumerable<TransportMessage> messages)
        {
            _logger.LogTrace($"Hub.SendMessageToBus(messages) Count:{messages.Count()}" + Environment.NewLine +
                $"[{string.Join(",", messages.Select(m => m.LINK))}]");

            // The same applies, so ReceiveMessages is called for each connection.
            var tasks = _connections.Values.Select(conn => conn.Client.ReceiveMessages(messages.ToList())).ToList();
        }

        public void SendStatusToBus(IDictionary<string, object> status)
        {
            // Passing false keeps the status keys in the dictionary's own order rather than
            // sorting them.
            _logger.LogTrace("Hub.SendStatusToBus(status)" + Environment.NewLine + status.ToLogString(false));

            var tasks = _connections.Values.Select(conn => conn.Client.ReceiveStatus(status)).ToList();
        }
    }
}
