// Stand-in for the SMEV3 message exchange (the producer's side of it), on 127.0.0.1:
//
//   mono Smev3Server.exe <folder> <port>
//
// <folder>/queue holds the requests waiting for the producer, one file each: the business XML that
// becomes MessagePrimaryContent, or <request><content>business XML</content>[<FSAttachmentsList>..]</request>.
// A file named <guid>.xml keeps that MessageID; any other is renamed to a new one when first handed out.
// GetRequestRequest gives the first queued request that fits the selector (or an empty answer),
// AckRequest moves it to <folder>/acked and appends "<id> accepted=<true|false>" to acks.log,
// SendResponseRequest is kept as <folder>/responses/<MessageID>.xml, GET ?wsdl gives the WSDL.
// Each request's CallerInformationSystemSignature is checked; a bad signature gets a SOAP fault.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Smev3Server
{
    public static class Program
    {
        const string Types = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: mono Smev3Server.exe <folder> <port>");
                return 2;
            }
            var exchange = new Exchange(Path.GetFullPath(args[0]));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
            listener.Start();
            Console.WriteLine($"SMEV3 stand-in on {listener.Prefixes.First()}, folder {args[0]}");
            while (true)
            {
                var context = listener.GetContext();
                try { Serve(exchange, context); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Answer(context, 500, Fault(ex.Message));
                }
            }
        }

        static void Serve(Exchange exchange, HttpListenerContext context)
        {
            var request = context.Request;
            if (request.HttpMethod == "GET")
            {
                if (request.Url.Query.TrimStart('?').Split('&').Any(p => p.Split('=')[0].Equals("wsdl", StringComparison.OrdinalIgnoreCase)))
                    Answer(context, 200, Wsdl(request.Url.GetLeftPart(UriPartial.Path)));
                else Answer(context, 404, "");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.Headers["SOAPAction"]} {body.Length} bytes");
            var start = body.IndexOf("<", StringComparison.Ordinal);
            var end = body.LastIndexOf(">", StringComparison.Ordinal);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(body.Substring(start, end - start + 1));
            if (!SignatureIsValid(doc, out var why))
            {
                Answer(context, 500, Fault(why));
                return;
            }
            var operation = doc.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*") as XmlElement
                ?? throw new InvalidOperationException("Нет тела SOAP");
            var version = operation.NamespaceURI.Substring(operation.NamespaceURI.LastIndexOf('/') + 1);
            string answer;
            switch (operation.LocalName)
            {
                case "GetRequestRequest":
                    answer = exchange.GetRequest(Text(operation, "NamespaceURI"), Text(operation, "RootElementLocalName"), version);
                    break;
                case "AckRequest":
                    var target = (XmlElement)operation.SelectSingleNode("*[local-name()='AckTargetMessage']");
                    exchange.Ack(target.InnerText.Trim(), target.GetAttribute("accepted"));
                    answer = $"<ns2:AckResponse xmlns:ns2=\"{Types}{version}\"/>";
                    break;
                case "SendResponseRequest":
                    var id = exchange.SendResponse(Text(operation, "MessageID"), body);
                    answer = $"<ns2:SendResponseResponse xmlns:ns2=\"{Types}{version}\"><ns2:MessageMetadata><ns2:MessageId>{id}</ns2:MessageId>" +
                             $"<ns2:SendingTimestamp>{DateTime.Now:o}</ns2:SendingTimestamp></ns2:MessageMetadata></ns2:SendResponseResponse>";
                    break;
                default:
                    Answer(context, 500, Fault($"Неизвестная операция {operation.LocalName}"));
                    return;
            }
            Answer(context, 200, Envelope(answer));
        }

        static string Text(XmlElement parent, string localName) =>
            parent.SelectSingleNode($".//*[local-name()='{localName}']")?.InnerText.Trim();

        /// <summary>Checks the signature in CallerInformationSystemSignature against the certificate it carries.</summary>
        static bool SignatureIsValid(XmlDocument doc, out string why)
        {
            why = null;
            var signature = doc.SelectSingleNode("//*[local-name()='CallerInformationSystemSignature']/*[local-name()='Signature']") as XmlElement;
            if (signature == null)
            {
                why = "Нет подписи CallerInformationSystemSignature";
                return false;
            }
            var signed = new SignedXml(doc);
            signed.LoadXml(signature);
            if (signed.CheckSignature()) return true;
            why = "Подпись сообщения неверна";
            return false;
        }

        internal static string Envelope(string body) =>
            $"<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{body}</soap:Body></soap:Envelope>";

        static string Fault(string text) =>
            Envelope($"<soap:Fault><faultcode>soap:Server</faultcode><faultstring>{System.Security.SecurityElement.Escape(text)}</faultstring></soap:Fault>");

        static string Wsdl(string address) =>
            "<definitions xmlns=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" name=\"SMEVMessageExchangeService\">" +
            "<portType name=\"SMEVMessageExchangePortType\"><operation name=\"GetRequest\"/><operation name=\"Ack\"/><operation name=\"SendResponse\"/></portType>" +
            $"<service name=\"SMEVMessageExchangeService\"><port name=\"SMEVMessageExchangeEndpoint\"><soap:address location=\"{address}\"/></port></service></definitions>";

        static void Answer(HttpListenerContext context, int status, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
