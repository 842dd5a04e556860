using System;
using System.Data.Common;

namespace Allabex.RemoteMessaging.Tools.Wakeup
{
    /// <summary>
    /// Аргументы пинг-вызова.
    /// </summary>
    [Serializable]
    public class PingArgs
    {
        /// <summary>
        /// Идентификатор пингуемого сервиса
        /// </summary>
        public string ServiceID { get; set; }

        /// <summary>
        /// URL пинга
        /// </summary>
        public Uri Url { get; set; }

        /// <summary>
        /// Интервал пинга в секундах.
        /// </summary>
        public int PingInterval { get; set; }

        /// <summary>
        /// Разбирает из строки <see cref="PingArgs"/>.
        /// </summary>
        /// <param name="connString">Строка подключения.</param>
        /// <returns></returns>
        public static PingArgs Parse(string connString)
        {
            // Keys are looked up case-insensitively; a missing URL or PingInterval key throws, and
            // so does an interval that is not an integer. ServiceID is never set here, so it stays
            // null.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder() { ConnectionString = connString };
            return new PingArgs
            {
                Url = new Uri((string)builder["URL"]),
                PingInterval = int.Parse((string)builder["PingInterval"])
            };
        }
    }
}
