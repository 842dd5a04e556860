using System.Collections.Generic;
using Allabex.Smev4Podd.Addin.Messages;

namespace Allabex.Smev4Podd.Addin.Hubs
{
    /// <summary>
    /// Менеджер клиентских подключений к хабу SignalR (на стороне Bus через Smev).
    /// </summary>
    public interface IHubConnectionManager
    {
        /// <summary>
        /// Признак как минимум одного подключения установлен.
        /// </summary>
        bool HasConnection { get; }

        /// <summary>
        /// Добавить подключение.
        /// </summary>
        /// <param name="connection">Подключение.</param>
        void AddConnection(IHubConnection connection);

        /// <summary>
        /// Получить подключение по Id.
        /// </summary>
        /// <param name="connectionId">The connection id.</param>
        /// <param name="connection">The connection.</param>
        /// <returns>The TryGetValue.</returns>
        bool TryGetConnection(string connectionId, out IHubConnection connection);

        /// <summary>
        /// Попытаться удалить подключение из коллекции по Id.
        /// </summary>
        /// <param name="connectionId">Id хаба.</param>
        /// <returns>The TryRemoveConnection.</returns>
        bool TryRemoveConnection(string connectionId, out IHubConnection connection);

        /// <summary>
        /// Отправить лог в Bus.
        /// </summary>
        /// <param name="record">Лог в виде свойств (сериализованные данные).</param>
        void SendLogToBus(IDictionary<string, object> record);

        /// <summary>
        /// Отправить сообщения в Шину.
        /// </summary>
        /// <param name="messages">The messages.</param>
        void SendMessagesToBus(IEnumerable<TransportMessage> messages);

        /// <summary>
        /// Отправить статусы сервисов в Bus.
        /// </summary>
        /// <param name="status">Свойства в виде словаря.</param>
        void SendStatusToBus(IDictionary<string, object> status);
    }
}
