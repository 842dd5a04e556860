/*
 * Runs the bus host as a separate mono process from a generated bushost.xml holding a FOLDER
 * producer channel and the SMEV3 channel with its web application, then talks to that application
 * over HTTP. The Host fixture is built once for the class and shared by its tests, so queue files
 * written by one test stay for the others. Tests post SOAP PushNotification envelopes built by
 * Notification, then read QueueList.xml and the per-queue files under the work folder, the host's
 * bus.log, and the pages under service.ashx/7. Host finds the web port in bus.log and kills the
 * process when disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>The channel's web application in the stand-in bus host (BusHost.exe, run as a process).</summary>
    public class WebTests : IClassFixture<WebTests.Host>
    {
        readonly Host host;

        public WebTests(Host host) { this.host = host; }

        [Fact]
        public void PushNotificationAppendsEachQueuesSizeRegistersItAndChecksTheLimit()
        {
            // Sizes sit around the limit of 1000 set in Host: 800 is over 70 percent of it and
            // 1200 exceeds it, which the two log checks below expect.
            var notification = Notification(DateTime.Now, ("passport", 800), ("snils", 1200));

            Assert.Equal(HttpStatusCode.OK, host.Post("smev3-push", notification));
            // The same notification is posted twice. The queue list must still name each queue
            // once, while passport.xml gets one Queue entry per post.
            Assert.Equal(HttpStatusCode.OK, host.Post("smev3-push", notification));

            // Host gave the SMEV3 channel the work folder "work", and its queue data is expected
            // under App_Data/Channels/SMEV3 there.
            var channelDir = Path.Combine(host.Work, "SMEV3", "App_Data", "Channels", "SMEV3");
            Assert.Equal(new[] { "passport", "snils" }, XElement.Load(Path.Combine(channelDir, "QueueList.xml")).Elements("Element").Select(e => (string)e.Element("Name")).OrderBy(n => n));
            Assert.Equal(new[] { "800", "800" }, XElement.Load(Path.Combine(channelDir, "Queues", "passport.xml")).Elements("Queue").Select(q => (string)q.Element("Size")));
            var log = File.ReadAllText(Path.Combine(host.Dir, "bus.log"));
            Assert.Contains("больше 70% от максимально допустимого значения: 1 000", log);
            Assert.Contains("превышает допустимое максимальное значение: 1 000 (см. настройку SMEV3PROD.SCAN.MAX_MESSAGES). Текущее количество входящих сообщений в очереди на", log);
        }

        [Fact]
        public void PushNotificationTrimsTheFileOfEachItsQueuesToTwoDays()
        {
            // Samples three days old; snils is not the last queue of the notification.
            Assert.Equal(HttpStatusCode.OK, host.Post("smev3-push", Notification(DateTime.Now.AddDays(-3), ("snils", 1), ("passport", 2))));

            var snils = Path.Combine(host.Work, "SMEV3", "App_Data", "Channels", "SMEV3", "Queues", "snils.xml");
            // The three-day-old size 1 must be gone from snils.xml even though snils is not the
            // last queue in the notification, so trimming must cover every queue.
            Assert.DoesNotContain("1", XElement.Load(snils).Elements("Queue").Select(q => (string)q.Element("Size")));
        }

        [Fact]
        public void PushNotificationIsAnsweredWithOkOrError()
        {
            // A proper envelope is answered with OK in the body; a bare PushNotification outside
            // any SOAP envelope is answered with ERROR.
            Assert.Contains("<s:Description>OK</s:Description>", host.Answer("smev3-push", Notification(DateTime.Now, ("snils", 10))));
            Assert.Contains("<s:Description>ERROR</s:Description>", host.Answer("smev3-push", "<PushNotification/>"));
        }

        [Fact]
        public void DiagramPageListsTheQueuesSamplesOfTheInterval()
        {
            // Samples from 6, 1 and 0 hours ago; with interval=4 only the last two fall inside the
            // window, so 900 must not be shown.
            foreach (var (hoursAgo, size) in new[] { (6, 900), (1, 500), (0, 700) })
                Assert.Equal(HttpStatusCode.OK, host.Post("smev3-push", Notification(DateTime.Now.AddHours(-hoursAgo), ("snils", size))));

            var page = host.Get("service.ashx/7/ViewDiagram?queueName=snils&interval=4");
            Assert.Contains("<td>500</td>", page);
            Assert.Contains("<td>700</td>", page);
            Assert.DoesNotContain("<td>900</td>", page);
        }

        /// <summary>
        /// The timestamp uses the sortable "s" format in the local time passed in, and each tuple
        /// becomes one QueueInformation element, in order.
        /// </summary>
        static string Notification(DateTime time, params (string Queue, int Size)[] queues) =>
            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><PushNotification xmlns=\"urn://x-artefacts-smev-gov-ru/smev/1.0\">" +
            $"<InformationTimestamp>{time:s}</InformationTimestamp>" +
            string.Concat(queues.Select(q => $"<QueueInformation><QueueName>{q.Queue}</QueueName><Size>{q.Size}</Size></QueueInformation>")) +
            "</PushNotification></soap:Body></soap:Envelope>";

        [Fact]
        public void PagesGiveTheWsdlWithTheServiceAddressTheQueueListAndTheChannelText()
        {
            // The WSDL must give the port the host actually bound, not the 0 configured as
            // webPort.
            Assert.Contains($"<soap:address location=\"http://127.0.0.1:{host.Port}/service.ashx/7\" />", host.Get("smev3-push?wsdl"));
            Assert.Contains("<h1>Очереди СМЭВ канала SMEV3</h1>", host.Get("service.ashx/7/"));
            Assert.Contains("очередь snils за 4 ч", host.Get("service.ashx/7/ViewDiagram?queueName=snils&interval=4"));
            Assert.Equal("SMEV3", host.Get("service.ashx/7/ChannelInfo"));
        }

        [Fact]
        public void FailedRequestIsAnsweredWithoutTheErrorsDetails()
        {
            // interval=four is not a number, so the page fails; WebClient throws WebException on
            // the 500 status.
            var error = Assert.Throws<WebException>(() => host.Get("service.ashx/7/ViewDiagram?queueName=snils&interval=four"));

            var response = (HttpWebResponse)error.Response;
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.DoesNotContain("Exception", new StreamReader(response.GetResponseStream()).ReadToEnd());
        }

        public sealed class Host : IDisposable
        {
            readonly Process process;
            public readonly string Dir, Work;
            public readonly int Port;

            public Host()
            {
                var bin = AppDomain.CurrentDomain.BaseDirectory;
                // Each fixture gets its own temp folder, and bushost.xml, bus.log and the work
                // folder all live under it.
                Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smev3-host-" + Guid.NewGuid().ToString("N"))).FullName;
                Work = Path.Combine(Dir, "work");
                // The relative work attribute lines up with Work because the process starts in
                // Dir. webPort 0 leaves the port for the host to choose, and realAddress uses
                // ServerPort, which starts the in-process SMEV3 server. Each property name gets
                // the SMEV3PROD. prefix, and the one-hour scan interval keeps polling rare during
                // the tests.
                new XElement("bus", new XAttribute("work", "work"),
                    new XElement("channel", new XAttribute("sid", "6"), new XAttribute("type", "FOLDER"), new XAttribute("addin", Path.Combine(bin, "BusHost.exe")), new XAttribute("virtAddress", "PRODUCER")),
                    new XElement("channel", new XAttribute("sid", "7"), new XAttribute("type", "SMEV3PROD"), new XAttribute("addin", Path.Combine(bin, "Allabex.Smev3Producer.Addin.dll")),
                        new XAttribute("virtAddress", "SMEV3"), new XAttribute("realAddress", $"http://127.0.0.1:{Smev3Channel.ServerPort}/smev/v1.2/ws"),
                        new XAttribute("logLevel", "TRACE"), new XAttribute("webPort", 0), new XAttribute("content", Path.Combine(Smev3Channel.Repo, "Allabex.Smev3Producer.Addin", "www")),
                        new[] { ("CHANNEL", "PRODUCER"), ("CERT_NUMBER", "5E3A0001"), ("SMEV.TEMPLATES", Smev3Channel.TemplatesDir),
                                ("SCAN.INTERVAL", "01:00:00"), ("SMEV.QUEUE_STATUS.ENABLED", "Yes"), ("SCAN.MAX_MESSAGES", "1000") }
                            .Select(p => new XElement("property", new XAttribute("name", "SMEV3PROD." + p.Item1), new XAttribute("value", p.Item2)))))
                    .Save(Path.Combine(Dir, "bushost.xml"));
                // Standard output is redirected and drained by an empty handler, so the child
                // cannot block on a full pipe.
                process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "BusHost.exe")}\" bushost.xml") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
                process.OutputDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                // The host names the web application's address once its port listens.
                Match listening = null;
                // Waits up to 60 seconds for bus.log to name the web address; the captured group
                // is the port the host bound.
                Smev3Channel.WaitFor(() => File.Exists(Path.Combine(Dir, "bus.log")) &&
                    (listening = Regex.Match(File.ReadAllText(Path.Combine(Dir, "bus.log")), @"канала SMEV3 на http://127\.0\.0\.1:(\d+)/")).Success, 60);
                Port = int.Parse(listening.Groups[1].Value);
            }

            public string Get(string path)
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    return client.DownloadString($"http://127.0.0.1:{Port}/{path}");
            }

            /// <summary>The text the server answers an XML post with.</summary>
            public string Answer(string path, string xml)
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // Sent as UTF-8 XML, the same content type Post uses.
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                    return client.UploadString($"http://127.0.0.1:{Port}/{path}", xml);
                }
            }

            public HttpStatusCode Post(string path, string xml)
            {
                // Returns only the status. GetResponse throws WebException on an error status, so
                // a returned value is a success code.
                var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Port}/{path}");
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                var data = Encoding.UTF8.GetBytes(xml);
                using (var body = request.GetRequestStream()) body.Write(data, 0, data.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) return response.StatusCode;
            }

            public void Dispose()
            {
                // Kill only when the process still runs.
                if (!process.HasExited) process.Kill();
                process.Dispose();
            }
        }
    }
}
