/*
 * HostFixture runs the bus host executable under mono as its own process, together with a Service
 * on ServicePort. The host is configured by a bushost.xml that the fixture writes into a fresh
 * temp folder, declaring three transit channels and one route. Its constructor polls TRANSIT.OUT's
 * WSDL every half second for up to 90 seconds, and throws with the host's bus.log if the host
 * exits or never answers; Dispose kills the process. HostTests get one fixture for the whole class
 * through IClassFixture and drive the channels over HTTP with Request. They check the answers,
 * what Service received and the message files the host writes under the out folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Transit.Tests
{
    /// <summary>
    /// The stand-in bus host run as the README runs it, with three transit channels: TRANSIT.IN takes HTTP
    /// requests onto the bus, the bus routes them to TRANSIT.OUT, which sends them to a local service;
    /// TRANSIT.GIS is in GIS_READY mode.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const int InPort = 18901, OutPort = 18902, GisPort = 18903, ServicePort = 18910;
        readonly Process host;

        public HostFixture()
        {
            Service = new Service(ServicePort);
            // A unique folder per run keeps message files from earlier runs out of the checks on
            // the out folder.
            Dir = Path.Combine(Path.GetTempPath(), "transit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // Test assemblies run from shadow copies: the add-in and the host are taken from the output folder.
            var addin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Allabex.TransitService.Addin.dll");
            var content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
            // Builds one <channel> element whose content folder is the www folder beside the
            // tests, the source of the WSDL and shared files checked below.
            XElement Channel(string sid, string address, string realAddress, int port, params (string Name, string Value)[] properties) =>
                new XElement("channel", new XAttribute("sid", sid), new XAttribute("type", "TransitService"), new XAttribute("addin", addin),
                    new XAttribute("virtAddress", address), new XAttribute("realAddress", realAddress), new XAttribute("timeout", 10),
                    new XAttribute("webPort", port), new XAttribute("content", content),
                    properties.Select(p => new XElement("property", new XAttribute("name", p.Name), new XAttribute("value", p.Value))));
            // The route sends messages with subject CH_TS_REQUEST, the subject TRANSIT.IN gives
            // its requests, to TRANSIT.OUT. MESSAGE.MAX_SIZE 2000 on TRANSIT.IN and ACCESS.COUNT 2
            // on the GIS channel are what the size and refusal tests rely on.
            new XElement("bus",
                Channel("3", "TRANSIT.GIS", "bus", GisPort, ("CT.GIS_READY.ENABLED", "Yes"), ("CT.ACCESS.COUNT", "2"), ("CT.ACCESS.TIMEOUT", "60")),
                Channel("1", "TRANSIT.IN", "bus", InPort, ("CT.NAME", "TransitRequest"),
                    ("CT.PROPERTY_NAME", "Source"), ("CT.PROPERTY_VALUE", "HTTP"), ("CT.ALL_ATTR", "Yes"), ("CT.SIGN_REMOVE.ENABLED", "Yes"),
                    ("CT.SAVE_ORIGINAL.ENABLED", "Yes"), ("CT.WSDL.ENABLED", "Yes"),
                    ("CT.SHARE.ENABLED", "Yes"), ("CT.MESSAGE.MAX_SIZE", "2000")),
                Channel("2", "TRANSIT.OUT", $"http://127.0.0.1:{ServicePort}/svc", OutPort, ("CT.SOAP_ACTION.ENABLED", "Yes"), ("CT.SOAP_ACTION.NAME", "urn:Test")),
                new XElement("route", new XAttribute("subject", "CH_TS_REQUEST"), new XAttribute("to", "TRANSIT.OUT"))).Save(Path.Combine(Dir, "bushost.xml"));

            host = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BusHost.exe")}\" bushost.xml")
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // Output and error are redirected and read with empty handlers, so the pipes keep
            // draining and the host does not stall writing to a full buffer.
            host.OutputDataReceived += (s, e) => { };
            host.ErrorDataReceived += (s, e) => { };
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            // The channels open in the settings' order, so TRANSIT.OUT answering means all are served.
            for (var until = DateTime.Now.AddSeconds(90); Request("GET", OutPort, "service.ashx/2?wsdl").Status != 200; Thread.Sleep(500))
                if (DateTime.Now > until || host.HasExited) throw new InvalidOperationException("The bus host did not start: " + File.ReadAllText(Path.Combine(Dir, "bus.log")));
        }

        public Service Service { get; }
        public string Dir { get; }

        /// <summary>
        /// Sends one request with no proxy and returns its status, body and headers. Error statuses
        /// arrive as a WebException carrying a response and are read the same way. A failed
        /// connection gives (0, null, null), which keeps the startup loop polling. The header
        /// argument is one "Name: value" line.
        /// </summary>
        public static (int Status, string Body, WebHeaderCollection Headers) Request(string method, int port, string path, string body = null, string header = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/{path}");
            request.Method = method;
            request.Proxy = null;
            if (header != null) request.Headers.Add(header);
            try
            {
                if (body != null)
                {
                    request.ContentType = "text/xml; charset=utf-8";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    return Read(response);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return Read(response);
            }
            catch (WebException)
            {
                return (0, null, null);
            }
        }

        static (int, string, WebHeaderCollection) Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return ((int)response.StatusCode, reader.ReadToEnd(), response.Headers);
        }

        public void Dispose()
        {
            // The host is killed only if it is still running, and the Service is disposed so its
            // port is freed.
            if (!host.HasExited) host.Kill();
            Service.Dispose();
        }
    }

    /// <summary>The jobs of the transit channel, over HTTP to the channels' routes in the running host.</summary>
    public class HostTests : IClassFixture<HostFixture>
    {
        const string Ds = "http://www.w3.org/2000/09/xmldsig#";
        readonly HostFixture host;

        public HostTests(HostFixture host) { this.host = host; }

        [Fact]
        public void HttpRequestIsForwardedThroughTheBusAndAnswered()
        {
            var signed = $"<Request xmlns:ds=\"{Ds}\"><Id>1</Id><ds:Signature><ds:SignedInfo /></ds:Signature></Request>";

            var answer = HostFixture.Request("POST", HostFixture.InPort, "service.ashx/1/echo", signed, "X-Trace: t1");

            // The client gets the service's 202, body and X-Answer header back through TRANSIT.IN,
            // the bus and TRANSIT.OUT.
            Assert.Equal((202, Service.Answer, "yes"), (answer.Status, answer.Body, answer.Headers["X-Answer"]));
            var unsigned = $"<Request xmlns:ds=\"{Ds}\"><Id>1</Id></Request>";
            // The service receives the body with the signature removed, the SOAPAction set on
            // TRANSIT.OUT, and the X-Trace header carried across the bus as a property.
            Assert.Equal(("/svc", unsigned, "urn:Test", "t1"), (host.Service.Path, host.Service.Body, host.Service.Headers["SOAPAction"], host.Service.Headers["X-Trace"]));
            // Each message the host saved is an XML file under out; the request is the one from
            // TRANSIT.IN.
            var messages = Directory.GetFiles(Path.Combine(host.Dir, "out")).Select(XElement.Load).ToList();
            var request = messages.Single(m => (string)m.Attribute("from") == "TRANSIT.IN");
            Assert.Equal(("TransitRequest", "CH_TS_REQUEST", "TRANSIT.OUT"), ((string)request.Attribute("name"), (string)request.Attribute("subject"), (string)request.Attribute("to")));
            string Property(string name) => (string)request.Elements("property").Single(p => (string)p.Attribute("name") == name).Attribute("value");
            Assert.Equal(("HTTP", "t1"), (Property("Source"), Property("HttpHeader.X-Trace")));
            // The primary content holds the unsigned body, and the signed original is kept as
            // request_original.xml.
            Assert.Equal(new[] { ("{MESSAGE_PRIMARY_CONTENT}", unsigned), ("request_original.xml", signed) },
                request.Elements("content").Select(c => ((string)c.Attribute("name"), c.Value)));
            var reply = messages.Single(m => (string)m.Attribute("from") == "TRANSIT.OUT");
            // The reply's corrLink is the request's link, and the reply goes back to TRANSIT.IN.
            Assert.Equal(((string)request.Attribute("link"), "TRANSIT.IN"), ((string)reply.Attribute("corrLink"), (string)reply.Attribute("to")));
        }

        [Fact]
        public void WsdlIsServedWithTheRequestHostOrEmptyWhenDisabled()
        {
            var wsdl = HostFixture.Request("GET", HostFixture.InPort, "service.ashx/1?wsdl");
            Assert.Equal(200, wsdl.Status);
            // The location is built from the request's own host and port in place of the
            // [SERVICE_ADDRESS] marker.
            Assert.Contains($"location=\"http://127.0.0.1:{HostFixture.InPort}/service.ashx/1\"", wsdl.Body);
            Assert.DoesNotContain("[SERVICE_ADDRESS]", wsdl.Body);

            // TRANSIT.OUT does not enable WSDL, so its answer is exactly the text of
            // www/empty.wsdl.
            var empty = HostFixture.Request("GET", HostFixture.OutPort, "service.ashx/2?wsdl");
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "empty.wsdl")), empty.Body);
        }

        [Fact]
        public void SharedFileIsServedAndMissingOneIsNotFound()
        {
            // With sharing on, the name query selects a file from the channel's content folder.
            var file = HostFixture.Request("GET", HostFixture.InPort, "service.ashx/1/Files?name=types.xsd");
            Assert.Equal(200, file.Status);
            Assert.Contains("<xsd:element name=\"Echo\"", file.Body);

            Assert.Equal(404, HostFixture.Request("GET", HostFixture.InPort, "service.ashx/1/Files?name=missing.xsd").Status);
        }

        [Fact]
        public void FileOfTheApplicationItselfIsNotServed()
        {
            // A name pointing at the add-in's own library under bin gets 404, the same as a
            // missing file.
            Assert.Equal(404, HostFixture.Request("GET", HostFixture.InPort, "service.ashx/1/Files?name=bin/Allabex.TransitService.Addin.dll").Status);
        }

        [Fact]
        public void AddressIsRefusedAfterTheCountedAttempts()
        {
            // TRANSIT.GIS allows two attempts per address, and no other test calls its port, so
            // the third request is the first one refused, with 403 and a fixed text.
            Assert.Equal(200, HostFixture.Request("GET", HostFixture.GisPort, "service.ashx/3?wsdl").Status);
            Assert.Equal(200, HostFixture.Request("GET", HostFixture.GisPort, "service.ashx/3?wsdl").Status);

            var refused = HostFixture.Request("GET", HostFixture.GisPort, "service.ashx/3?wsdl");
            Assert.Equal((403, "Превышено количество попыток подключения, сообщите администратору"), (refused.Status, refused.Body));
        }

        [Fact]
        public void FailureInsideTheChannelAnswers500WithItsText()
        {
            // 3000 characters inside <Big> exceed TRANSIT.IN's 2000-byte limit, so the channel
            // fails and its error text comes back with status 500.
            var answer = HostFixture.Request("POST", HostFixture.InPort, "service.ashx/1/echo", "<Big>" + new string('x', 3000) + "</Big>");

            Assert.Equal(500, answer.Status);
            Assert.Contains("превышает допустимый 2000 байт", answer.Body);
        }
    }
}
