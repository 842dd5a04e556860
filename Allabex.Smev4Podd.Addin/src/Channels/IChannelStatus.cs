using System;
using System.ComponentModel;

namespace Allabex.Smev4Podd.Addin.Channels
{
    /// <summary>
    /// Описание состояния канала.
    /// </summary>
    public interface IChannelStatus
    {
        /// <summary>
        /// Raised when a status property changes; the event arguments name the property that
        /// changed.
        /// </summary>
        event PropertyChangedEventHandler Changed;

        #region Properties

        /// <summary>
        /// Признак доступности канала.
        /// </summary>
        bool? Online { get; set; }

        /// <summary>
        /// Исключение выброшенное в ходе работы канала.
        /// </summary>
        Exception Error { get; set; }

        /// <summary>
        /// Время возникновения исключения
        /// </summary>
        DateTime? ErrorTime { get; }

        #endregion

        #region States

        /// <summary>
        /// Сервис (фоновая задача IChannel) создается.
        /// </summary>
        bool Creating { get; set; }

        /// <summary>
        /// Сервис (фоновая задача IChannel) создан.
        /// </summary>
        bool Created { get; set; }

        /// <summary>
        /// Сервис (фоновая задача IChannel) инициализируется.
        /// </summary>
        bool Opening { get; set; }

        /// <summary>
        /// Сервис (фоновая задача IChannel) инициализирован и готов к работе.
        /// </summary>
        bool Opened { get; set; }

        /// <summary>
        /// Сервис (фоновая задача IChannel) работает.
        /// </summary>
        bool Running { get; set; }

        #endregion
    }
}
