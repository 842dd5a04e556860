/*
 * A Windows service that periodically sends HTTP GET requests to URLs listed in the application
 * config. OnStart reads the connection strings tagged with this service's name and builds one
 * single-shot PingTimer for each entry with a positive interval, then starts them. Each tick
 * downloads the URL, logs any failure and re-arms its timer. Stopping halts every timer in the
 * shared list. Logging goes to wakeup.log through an NLog configuration built in code. The
 * certificate check is installed process-wide in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceProcess;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using NLog;

namespace Allabex.RemoteMessaging.Tools.Wakeup
{
    /// <summary>
    /// Класс службы.
    /// </summary>
    public class WakeupService : ServiceBase
    {
        private Logger logger;
        /// <summary>
        /// ReadConfigFile fills this list during OnStart, and OnStop walks the same list.
        /// </summary>
        private List<PingTimer> timers;

        /// <summary>
        /// Имя сервиса.
        /// </summary>
        public const string NAME = "RMS Wakeup";

        /// <summary>
        /// Отображаемое имя службы.
        /// </summary>
        public const string DISPLAY_NAME = "RMS Wakeup (Ping)";

        /// <summary>
        /// Описание службы.
        /// </summary>
        public const string DESCRIPTION = "Периодический Ping шины сообщений";

        /// <summary>
        /// Имя exe-файла службы.
        /// </summary>
        public const string EXE_FILE = "wakeup.exe";

        /// <summary>
        /// Имя файла конфигурации.
        /// </summary>
        public const string CONFIG_FILE = "wakeup.exe.config";

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="WakeupService"/>.
        /// </summary>
        public WakeupService()
        {
            ServiceName = NAME;
            AutoLog = true;
            CanStop = true;

            this.logger = CreateLogger();
            timers = new List<PingTimer>();

            // This callback is process-wide, so it applies to every HTTPS request the pings make.
            // A server certificate is accepted only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        /// <summary>
        /// Вызывается при запуске службы.
        /// </summary>
        /// <param name="args">Аргументы запуска.</param>
        protected override void OnStart(string[] args)
        {
            // An 80-dash separator line marks each start in the shared log file.
            logger.Info("".PadRight(80, '-'));
            logger.Info("Запуск службы...");

            try
            {
                ReadConfigFile();
                // With no matching config entries the service still starts and stays idle.
                if (timers.Count == 0)
                {
                    logger.Trace("Источники сканирования отсутствуют.");
                }
                else
                {
                    timers.ForEach((timer) =>
                    {
                        // Interval is held in milliseconds, so an interval of 30000 is logged as
                        // 30 seconds.
                        logger.Trace($"Запуск таймера (интервал {timer.Interval / 1000.0} сек): \"{timer.Url}\"");
                        timer.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // The exception is logged before the rethrow, and the rethrow makes the start
                // fail.
                throw;
            }
        }

        /// <summary>
        /// Вызывается при остановке службы.
        /// </summary>
        protected override void OnStop()
        {
            logger.Info("Остановка службы.");
            timers.ForEach(timer => timer.Stop());
        }

        /// <summary>
        /// Вызывается при пользовательской команде службы.
        /// </summary>
        /// <param name="command">Номер команды.</param>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }

        /// <summary>
        /// Replaces the global NLog configuration with a single UTF-8 file target that accepts
        /// Trace and higher, then returns a logger named after that target.
        /// </summary>
        private Logger CreateLogger()
        {
            var config = new NLog.Config.LoggingConfiguration();

            // create target
            var target = new NLog.Targets.FileTarget();
            target.Name = "WakeupLog";
            target.Encoding = System.Text.Encoding.UTF8;
            target.FileName = "${basedir}/wakeup.log";
            // Each line holds a bracketed timestamp and the message, followed by the full
            // exception text when one is logged.
            target.Layout = @"[${date:format=yyyy-MM-dd HH\:mm\:ss}]  ${message} ${exception:format=tostring}";

            // create rule
            var rule = new NLog.Config.LoggingRule(target.Name, LogLevel.Trace, target);
            config.LoggingRules.Add(rule);

            // apply config
            NLog.LogManager.Configuration = config;
            return NLog.LogManager.GetLogger(target.Name);
        }

        /// <summary>
        /// The response body is discarded, because only the request itself matters. On failure only
        /// the URL and the exception message are logged.
        /// </summary>
        private void OnPingTimerTick(PingTimer timer)
        {
            try
            {
                WebClient wc = new WebClient();
                wc.DownloadString(timer.Url);
            }
            catch (Exception ex)
            {
                logger.Error($"{timer.Url} - {ex.Message}");
            }
            // The timer is single-shot, so re-arming it after the request makes the interval count
            // from the end of each ping; with a 60 s interval and a 5 s request, pings fall about
            // 65 s apart.
            timer.Start();
        }

        /// <summary>
        /// Reads every connection string in the application config and keeps only those whose
        /// providerName equals NAME. A missing URL or PingInterval key, or a non-numeric interval,
        /// throws out of Parse and fails the start.
        /// </summary>
        private void ReadConfigFile()
        {
            var connStrings = ConfigurationManager.ConnectionStrings;
            for (int i = 0; i < connStrings.Count; i++)
            {
                ConnectionStringSettings setting = connStrings[i];
                if (setting.ProviderName == NAME)
                {
                    PingArgs args = PingArgs.Parse(setting.ConnectionString);
                    // An interval of zero or less disables the entry without raising an error.
                    if (args.PingInterval > 0)
                    {
                        PingTimer timer = new PingTimer(args) { AutoReset = false };
                        // The sender is the timer itself, so the handler casts it back to reach
                        // its Url.
                        timer.Elapsed += (s, e) => OnPingTimerTick((PingTimer)s);
                        timers.Add(timer);
                    }
                }
            }
        }

        private bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
