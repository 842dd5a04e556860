using System.Collections.Generic;
using Allabex.RemoteMessaging;
using Allabex.Smev4Podd.Addin.Messages;

namespace Allabex.Smev4Podd.Addin.Adapters
{
    /// <summary>
    /// Адаптер работы с БД.
    /// </summary>
    public interface IDataAdapter
    {
        /// <summary>
        /// Сохранить сообщение в БД.
        /// </summary>
        /// <param name="msg">Сообщение</param>
        void SaveMessage(Message msg);

        /// <summary>
        /// Поиск сообщения по Guid.
        /// </summary>
        /// <param name="msgGuid">Guid сообщения</param>
        /// <param name="direction">in/out</param>
        /// <returns>Сообщение</returns>
        Message FindMessage(string msgGuid, string direction);

        /// <summary>
        /// Найти сообщение по msgId.
        /// </summary>
        /// <param name="msgLink">Номер сообщения в БД</param>
        /// <returns>Сообщение</returns>
        Message GetMessage(int msgLink);

        /// <summary>
        /// Сохранить контент сообщения в БД.
        /// </summary>
        /// <param name="content">Контент</param>
        void SaveMessageContent(MessageContent content);

        /// <summary>
        /// Удалить сообщение из БД.
        /// </summary>
        /// <param name="msgLink">Номер сообщения в БД</param>
        void DeleteMessage(int msgLink);

        /// <summary>
        /// Content is read by its own link, separately from the message it belongs to.
        /// </summary>
        MessageContent GetMessageContent(int contentLink);
        MessageHeaderDao GetMessageHeader(int msgLink);
        /// <summary>
        /// Stores a status string and its details on the given message header.
        /// </summary>
        void SetStatus(MessageHeaderDao msg, string status, string statusInfo);
        List<Contact> GetContacts();
        void DeleteMessageContent(int contentLink);

        /// <summary>
        /// Removes several messages in one call, by their numbers in the database.
        /// </summary>
        void DeleteMessages(IEnumerable<int> msgLinks);

        /// <summary>
        /// Returns the message as it is currently stored, so values changed elsewhere are seen.
        /// </summary>
        Message RereadMessage(Message msg);
        /// <summary>
        /// Unlike FindMessage, this returns every match without filtering by direction.
        /// </summary>
        List<Message> FindMessageByGuid(string guid);
    }
}
