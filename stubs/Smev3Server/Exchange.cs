// Stand-in for the SMEV3 message exchange: the queue of requests for the producer, their
// acknowledgements and the responses kept, in a folder (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Smev3Server
{
    public class Exchange
    {
        const string Types = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/";
        readonly string queue, acked, responses, acks;

        public Exchange(string folder)
        {
            queue = Directory.CreateDirectory(Path.Combine(folder, "queue")).FullName;
            acked = Directory.CreateDirectory(Path.Combine(folder, "acked")).FullName;
            responses = Directory.CreateDirectory(Path.Combine(folder, "responses")).FullName;
            acks = Path.Combine(folder, "acks.log");
        }

        /// <summary>
        /// The GetRequestResponse body with the first queued request that fits the selector; an empty one when none does.
        /// The request's attachment elements (name, mime, base64 text) become MTOM parts, given by content id.
        /// </summary>
        public string GetRequest(string namespaceUri, string rootName, string version, out List<(string ContentId, string Mime, byte[] Data)> parts)
        {
            parts = new List<(string ContentId, string Mime, byte[] Data)>();
            lock (this)
            {
                foreach (var file in Directory.GetFiles(queue, "*.xml").OrderBy(f => f))
                {
                    var root = XElement.Load(file);
                    var content = root.Name.LocalName == "request" ? root.Element("content")?.Elements().FirstOrDefault() : root;
                    if (content == null) continue;
                    if (namespaceUri != null && (content.Name.NamespaceName != namespaceUri || content.Name.LocalName != rootName)) continue;
                    var id = Path.GetFileNameWithoutExtension(file);
                    if (!Guid.TryParse(id, out _))
                    {
                        id = Guid.NewGuid().ToString();
                        File.Move(file, Path.Combine(queue, id + ".xml"));
                    }
                    XNamespace types = Types + version, basic = Types + "basic/" + version;
                    var fs = root.Name.LocalName == "request" ? root.Element("FSAttachmentsList") : null;
                    var attachments = root.Elements("attachment").ToList();
                    foreach (var a in attachments)
                        parts.Add(((string)a.Attribute("name"), (string)a.Attribute("mime") ?? "application/octet-stream", Convert.FromBase64String(a.Value.Trim())));
                    XNamespace xop = "http://www.w3.org/2004/08/xop/include";
                    // The RequestMessage built here has fixed Id values and no signature elements,
                    // whereas SMEV 3 adds its own SMEVSignature to the messages it hands out.
                    var response = new XElement(types + "GetRequestResponse",
                        new XAttribute(XNamespace.Xmlns + "ns2", types.NamespaceName), new XAttribute(XNamespace.Xmlns + "ns", basic.NamespaceName),
                        new XElement(types + "RequestMessage",
                            new XElement(types + "Request", new XAttribute("Id", "SIGNED_BY_SMEV"),
                                new XElement(types + "SenderProvidedRequestData", new XAttribute("Id", "SIGNED_BY_CONSUMER"),
                                    new XElement(types + "MessageID", id),
                                    new XElement(basic + "MessagePrimaryContent", content),
                                    attachments.Count == 0 ? null : new XElement(basic + "AttachmentHeaderList", attachments.Select(a =>
                                        new XElement(basic + "AttachmentHeader", new XElement(basic + "contentId", (string)a.Attribute("name")),
                                            new XElement(basic + "MimeType", (string)a.Attribute("mime") ?? "application/octet-stream"))))),
                                new XElement(types + "MessageMetadata", new XElement(types + "MessageId", id),
                                    new XElement(types + "SendingTimestamp", DateTime.Now.ToString("o"))),
                                fs == null ? null : new XElement(basic + "FSAttachmentsList", fs.Elements().Select(e => Rename(e, basic))),
                                new XElement(types + "ReplyTo", "reply-to-" + id)),
                            attachments.Count == 0 ? null : new XElement(basic + "AttachmentContentList", attachments.Select(a =>
                                new XElement(basic + "AttachmentContent", new XElement(basic + "Id", (string)a.Attribute("name")),
                                    new XElement(basic + "Content", new XElement(xop + "Include", new XAttribute("href", $"cid:{a.Attribute("name").Value}"))))))));
                    return response.ToString(SaveOptions.DisableFormatting);
                }
                return $"<ns2:GetRequestResponse xmlns:ns2=\"{Types}{version}\"/>";
            }
        }

        static XElement Rename(XElement e, XNamespace ns) =>
            new XElement(ns + e.Name.LocalName, e.Attributes(), e.Nodes().Select(n => n is XElement c ? Rename(c, ns) : n));

        public void Ack(string id, string accepted)
        {
            lock (this)
            {
                var file = Path.Combine(queue, id + ".xml");
                if (File.Exists(file))
                {
                    File.Copy(file, Path.Combine(acked, id + ".xml"), true);
                    File.Delete(file);
                }
                File.AppendAllText(acks, $"{id} accepted={accepted}{Environment.NewLine}");
            }
        }

        /// <summary>Keeps the response; gives the exchange's id of it.</summary>
        public string SendResponse(string messageId, string body)
        {
            File.WriteAllText(Path.Combine(responses, (messageId ?? Guid.NewGuid().ToString()) + ".xml"), body);
            return messageId;
        }
    }
}
