using System.Collections.Generic;
using System.Threading.Tasks;
using Allabex.Smev4Podd.Addin.Messages;

namespace Allabex.Smev4Podd.Addin.Hubs
{
    /// <summary>
    /// Интерфейс представляет собой метод сервера Bus.
    /// </summary>
    public interface IChannelHubClient
    {
        /// <summary>
        /// Передает сообщения в Bus.
        /// </summary>
        /// <param name="messages">Список сообщений.</param>
        Task ReceiveMessages(List<TransportMessage> messages);

        /// <summary>
        /// Передать статусы узлов Smev в Bus.
        /// </summary>
        /// <param name="status">Сериализованные данные в json.</param>
        /// <returns>Task.</returns>
        Task ReceiveStatus(IDictionary<string, object> status);

        /// <summary>
        /// Передать лог в Bus.
        /// </summary>
        /// <param name="record">Сериализованные данные в json.</param>
        /// <returns>Task.</returns>
        Task ReceiveLog(IDictionary<string, object> record);
    }
}
