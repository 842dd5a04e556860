/*
 * Holds a channel's lifecycle flags, a three-state connection indicator and the last fatal error.
 * Each setter raises Changed with the property's name when it stores a new value. Assigning the
 * value a property already has raises nothing, so subscribers see only real transitions. The flags
 * are independent: nothing here makes Created follow Creating or Opened follow Opening.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev4Podd.Addin.Channels;

namespace Allabex.IntegrationService.Channels
{
    /// <summary>
    /// Статус канала.
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public class ChannelStatus : IChannelStatus
    {
        private bool _creating;
        private bool _created;
        private bool _opening;
        private bool _opened;
        private bool _running;
        private bool? _online;
        private Exception _error;

        /// <summary>
        /// Вызывается при изменении свойств статуса канала.
        /// </summary>
        public event PropertyChangedEventHandler Changed;

        /// <summary>
        /// Создается канал.
        /// </summary>
        public bool Creating
        {
            get { return _creating; }
            set
            {
                // This equality guard stops repeated assignments of the same value from flooding
                // subscribers, and every other setter uses the same pattern.
                if (_creating != value)
                {
                    _creating = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Creating)));
                }
            }
        }

        /// <summary>
        /// Создание канала завершено.
        /// </summary>
        public bool Created
        {
            get { return _created; }
            set
            {
                if (_created != value)
                {
                    _created = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Created)));
                }
            }
        }

        /// <summary>
        /// Запускается (Подключение к внутренюю шину данных).
        /// </summary>
        public bool Opening
        {
            get { return _opening; }
            set
            {
                if (_opening != value)
                {
                    _opening = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Opening)));
                }
            }
        }

        /// <summary>
        /// Запуск канала завершен.
        /// </summary>
        public bool Opened
        {
            get { return _opened; }
            set
            {
                if (_opened != value)
                {
                    _opened = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Opened)));
                }
            }
        }

        /// <summary>
        /// Задачи запущены.
        /// </summary>
        public bool Running
        {
            get { return _running; }
            set
            {
                if (_running != value)
                {
                    _running = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Running)));
                }
            }
        }

        /// <summary>
        /// Признак <see langword="true"/> - соединение с внутренней шиной данных установлено, иначе <see langword="false"/> - null, если соединения нет.
        /// </summary>
        public bool? Online
        {
            get { return _online; }
            set
            {
                // In nullable comparison null differs from both true and false, so a move from
                // null to false counts as a change and raises Changed.
                if (_online != value)
                {
                    _online = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Online)));
                }
            }
        }

        /// <summary>
        /// Неустранимая ошибка.
        /// </summary>
        public Exception Error
        {
            get { return _error; }
            set
            {
                // The comparison is by reference, so a different exception object with the same
                // message still counts as a change.
                if (_error != value)
                {
                    // ErrorTime is stamped with local time before the error is stored and before
                    // Changed fires, so a handler that reads ErrorTime sees the new time. Clearing
                    // the error to null also updates ErrorTime.
                    ErrorTime = DateTime.Now;
                    _error = value;
                    OnChanged(new PropertyChangedEventArgs(nameof(Error)));
                }
            }
        }

        /// <summary>
        /// Время ошибки канала.
        /// </summary>
        public DateTime? ErrorTime { get; private set; }

        private void OnChanged(PropertyChangedEventArgs args)
        {
            // Handlers run synchronously on the thread that called the setter, and nothing happens
            // when there are no subscribers.
            this.Changed?.Invoke(this, args);
        }

        public override string ToString()
        {
            // Creating, Opening and ErrorTime are left out, and a null Online or Error formats as
            // empty. For example, a created and opened channel that is not running, has no
            // connection state and no error prints "True|True|False||".
            return string.Format("{0}|{1}|{2}|{3}|{4}", _created, _opened, _running, _online, _error?.Message);
        }
    }
}
