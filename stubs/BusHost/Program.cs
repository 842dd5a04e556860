// Stand-in for the message bus host program: reads a settings file naming the channels to host,
// puts each on the bus in its own application domain, then opens them (with each web application
// on 127.0.0.1 when a web port is set), then takes message files from the in folder and routes
// them; what leaves the bus is written to the out folder, the host's log to the log file.
//
//   mono BusHost.exe <settings.xml> [--once | --check]
//
// <bus inbox="in" outbox="out" log="bus.log" work="work" webProxy="">
//   <channel sid="1" type="SMEV4PODD" addin="path/Smev4Podd.Addin.dll" virtAddress="PODD"
//            realAddress="http://127.0.0.1:8171/" timeout="30" logLevel="TRACE" webPort="8801">
//     <property name="MESSAGE.CONVERT.CONTENT.ENABLED" value="Yes" />
//   </channel>
//   <route subject="CH_TS_REQUEST" to="TRANSIT.OUT" />   (where a message with no "to" goes)
// </bus>
// webPort="0" takes a free port; the log names each web application's address once it listens.
// A channel's properties are its description's values (Value, else DefaultValue), the settings
// overriding them. --check calls CheckState, Repair and Ping of each opened channel, logs each result
// and stops.
// A channel's content="folder" attribute copies that folder's files, with its subfolders, into its web root.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Hosting;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Newtonsoft.Json.Linq;

namespace Allabex.RemoteMessaging.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: mono BusHost.exe <settings.xml> [--once | --check]");
                return 2;
            }
            var settingsPath = Path.GetFullPath(args[0]);
            var baseDir = Path.GetDirectoryName(settingsPath);
            var bus = XElement.Load(settingsPath);
            string Dir(string attribute, string fallback) => Path.Combine(baseDir, (string)bus.Attribute(attribute) ?? fallback);

            var inbox = Dir("inbox", "in");
            var work = Dir("work", "work");
            Directory.CreateDirectory(inbox);
            Directory.CreateDirectory(Path.Combine(work, "temp"));
            var log = new HostLog(Dir("log", "bus.log"));
            var database = Path.Combine(work, "messages.db");
            var router = new Bus(new MessageStore { Database = new MessageDatabase(database, true) }, log, Dir("outbox", "out"));
            var service = new MessageService(log, new ChannelManager(router.FindChannel),
                new ServiceConfig { TempDir = Path.Combine(work, "temp") },
                new ServiceInfo { WebProxySettings = new WebProxySettings { Address = (string)bus.Attribute("webProxy") } });

            foreach (var route in bus.Elements("route")) router.Routes[(string)route.Attribute("subject")] = (string)route.Attribute("to");
            // The bus knows all its channels before it opens any.
            var channels = bus.Elements("channel").Select(c => (Settings: c, Domain: AddChannel(c, baseDir, work, router, service, database))).ToList();
            var servers = channels.Select(c => OpenChannel(c.Settings, c.Domain, work, router)).Where(s => s != null).ToList();

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            var once = args.Contains("--once");
            if (args.Contains("--check"))
                foreach (var channel in router.Channels) channel.Check();
            else
                do
                {
                    foreach (var file in Directory.GetFiles(inbox, "*.xml").OrderBy(f => f))
                    {
                        var msg = MessageFile.Read(file, router.Store);
                        File.Delete(file);
                        log.LogInfo($"Принято сообщение {msg} из {Path.GetFileName(file)}");
                        router.Send(msg.LINK);
                    }
                } while (!once && !stop.WaitOne(1000));

            servers.ForEach(s => s.Stop());
            foreach (var channel in router.Channels) channel.Stop();
            return 0;
        }

        /// <summary>Puts the channel on the bus: its application root, domain and runtime, with its description's property values.</summary>
        static ChannelDomain AddChannel(XElement c, string baseDir, string work, Bus bus, IMessageService service, string database)
        {
            var info = new ChannelInfo
            {
                SID = (string)c.Attribute("sid"),
                Type = (string)c.Attribute("type"),
                VirtAddress = (string)c.Attribute("virtAddress"),
                RealAddress = (string)c.Attribute("realAddress"),
                Timeout = (int?)c.Attribute("timeout") ?? 30,
                Online = true,
                Settings = new ChannelSettings { LogLevel = (string)c.Attribute("logLevel") ?? "INFO" },
                Properties = c.Elements("property").Select(p => new ChannelProperty { Name = (string)p.Attribute("name"), Value = (string)p.Attribute("value") }).ToArray(),
            };
            // The channel's application root: the add-in's folder copied into bin, with the host beside it.
            var addin = Path.Combine(baseDir, (string)c.Attribute("addin"));
            var webRoot = Path.Combine(work, info.VirtAddress);
            var bin = Path.Combine(webRoot, "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(addin)).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(Program).Assembly.Location)), true);
            if (c.Attribute("content") != null)
            {
                var content = Path.GetFullPath(Path.Combine(baseDir, (string)c.Attribute("content")));
                foreach (var file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(webRoot, file.Substring(content.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }

            var domain = (ChannelDomain)ApplicationHost.CreateApplicationHost(typeof(ChannelDomain), "/", webRoot);
            domain.UseDatabase(database);
            var description = domain.Load(Path.Combine(bin, Path.GetFileName(addin)), info.Type);
            var given = info.Properties.Select(p => p.Name).ToList();
            // A backslash in a description's text stands for itself (server\instance, domain\user).
            info.Properties = info.Properties.Concat(JArray.Parse((description ?? "[]").Replace(@"\", @"\\"))
                .Select(p => new ChannelProperty { Name = (string)p["Name"], Value = (string)p["Value"] ?? (string)p["DefaultValue"] })
                .Where(p => p.Value != null && !given.Contains(p.Name, StringComparer.OrdinalIgnoreCase))).ToArray();
            domain.Create(service, new ChannelHost(info, bus.Store, bus.Send, bus.Log));
            bus.Add(info.VirtAddress, domain);
            return domain;
        }

        static WebServer OpenChannel(XElement c, ChannelDomain domain, string work, Bus bus)
        {
            var address = (string)c.Attribute("virtAddress");
            var webRoot = Path.Combine(work, address);
            var application = domain.Open();
            if (application != null)
                File.WriteAllText(Path.Combine(webRoot, "Global.asax"),
                    $"<%@ Assembly Name=\"{typeof(Program).Assembly.GetName().Name}\" %>\n<%@ Application Inherits=\"{application}\" %>\n");
            var port = (int?)c.Attribute("webPort");
            if (port == null) return null;
            var server = new WebServer(domain, port.Value);
            bus.Log.LogInfo($"Веб-приложение канала {address} на http://127.0.0.1:{server.Port}/");
            return server;
        }
    }
}
