using System;
using System.Timers;

namespace Allabex.RemoteMessaging.Tools.Wakeup
{
    /// <summary>
    /// Таймер пинга.
    /// </summary>
    public class PingTimer : Timer
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="PingTimer" />.
        /// </summary>
        /// <param name="args">Аргументы пинг-вызова.</param>
        public PingTimer(PingArgs args) : base()
        {
            // Seconds become milliseconds, e.g. 30 gives 30000. Zero or a negative value would be
            // rejected by the timer, which is why ReadConfigFile skips intervals that are not
            // positive.
            Interval = args.PingInterval * 1000; // convert to ms
            ServiceID = args.ServiceID;
            Url = args.Url;
        }

        /// <summary>
        /// Идентификатор пингуемого сервиса
        /// </summary>
        public string ServiceID { get; private set; }

        /// <summary>
        /// URL пинга
        /// </summary>
        public Uri Url { get; private set; }
    }
}
