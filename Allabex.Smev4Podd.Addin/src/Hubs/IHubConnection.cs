using System;

namespace Allabex.Smev4Podd.Addin.Hubs
{
    /// <summary>
    /// Подключение к хабу SignalR (на стороне канала Smev).
    /// </summary>
    public interface IHubConnection : IDisposable
    {
        /// <summary>
        /// Id этого подключения в рамках всего Http-канала.
        /// </summary>
        string ConnectionId { get; }

        /// <summary>
        /// The current client.
        /// </summary>
        IChannelHubClient Client { get; }
    }
}
