// Stand-in for the SMEV3 message exchange (the producer's side of it), on 127.0.0.1:
//
//   mono Smev3Server.exe <folder> <port>
//
// <folder>/queue holds the requests waiting for the producer, one file each: the business XML that
// becomes MessagePrimaryContent, or <request><content>business XML</content>[<FSAttachmentsList>..]
// [<attachment name="a.pdf" mime="application/pdf">base64</attachment>..]</request>; attachments go
// out as MTOM parts.
// A file named <guid>.xml keeps that MessageID; any other is renamed to a new one when first handed out.
// GetRequestRequest gives the first queued request that fits the selector (or an empty answer),
// AckRequest moves it to <folder>/acked and appends "<id> accepted=<true|false>" to acks.log,
// SendResponseRequest is kept as <folder>/responses/<MessageID>.xml, GET ?wsdl gives the WSDL.
// Each request's CallerInformationSystemSignature is checked; a bad signature gets a SOAP fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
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
            var xml = body;
            var boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary != "")
            {
                // MTOM: the envelope is the first part, after its headers.
                var root = body.Split(new[] { "--" + boundary }, StringSplitOptions.RemoveEmptyEntries).First(p => p.Trim().Length > 0);
                xml = root.Substring(root.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            }
            var start = xml.IndexOf("<", StringComparison.Ordinal);
            var end = xml.LastIndexOf(">", StringComparison.Ordinal);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml.Substring(start, end - start + 1));
            if (!SignatureIsValid(doc, out var why))
            {
                Answer(context, 500, Fault(why));
                return;
            }
            var operation = doc.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*") as XmlElement
                ?? throw new InvalidOperationException("Нет тела SOAP");
            var version = operation.NamespaceURI.Substring(operation.NamespaceURI.LastIndexOf('/') + 1);
            string answer;
            var parts = new List<(string ContentId, string Mime, byte[] Data)>();
            switch (operation.LocalName)
            {
                case "GetRequestRequest":
                    answer = exchange.GetRequest(Text(operation, "NamespaceURI"), Text(operation, "RootElementLocalName"), version, out parts);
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
                    // This stub answers any operation other than these three, such as
                    // SendRequestRequest or GetResponseRequest, with a SOAP fault, while the real
                    // message exchange also serves them.
                    Answer(context, 500, Fault($"Неизвестная операция {operation.LocalName}"));
                    return;
            }
            // In this stub the answer carries no signature of the exchange, whereas the real
            // exchange signs the messages it hands out in an SMEVSignature element.
            if (parts.Count == 0) Answer(context, 200, Envelope(answer));
            else AnswerMtom(context, Envelope(answer), parts);
        }

        /// <summary>An MTOM answer: the envelope as the root part, then each attachment as a binary part.</summary>
        static void AnswerMtom(HttpListenerContext context, string envelope, List<(string ContentId, string Mime, byte[] Data)> parts)
        {
            var boundary = "uuid:" + Guid.NewGuid();
            var body = new MemoryStream();
            void Write(string text) { var data = Encoding.UTF8.GetBytes(text); body.Write(data, 0, data.Length); }
            Write($"--{boundary}\r\nContent-Type: application/xop+xml; charset=UTF-8; type=\"text/xml\"\r\nContent-Transfer-Encoding: binary\r\nContent-ID: <root.message@cxf.apache.org>\r\n\r\n{envelope}\r\n");
            foreach (var part in parts)
            {
                Write($"--{boundary}\r\nContent-Type: {part.Mime}\r\nContent-Transfer-Encoding: binary\r\nContent-ID: <{part.ContentId}>\r\n\r\n");
                body.Write(part.Data, 0, part.Data.Length);
                Write("\r\n");
            }
            Write($"--{boundary}--\r\n");
            context.Response.StatusCode = 200;
            context.Response.ContentType = $"multipart/related; type=\"application/xop+xml\"; boundary=\"{boundary}\"; start=\"<root.message@cxf.apache.org>\"; start-info=\"text/xml\"";
            context.Response.ContentLength64 = body.Length;
            body.Position = 0;
            body.CopyTo(context.Response.OutputStream);
            context.Response.Close();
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

        /// <summary>
        /// This WSDL names only three operations and has no types, messages or bindings, unlike the
        /// full WSDL of the real exchange.
        /// </summary>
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
