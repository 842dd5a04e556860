/*
 * Turns a DeleteFilesRequest into the HTTP request for the "SMEV-S3" service: a POST to "/?delete"
 * whose body is a Delete XML document in the S3 namespace with one Object/Key element for each
 * object. The body is encoded as UTF-8 and sent with an XML content type and a Content-MD5 header
 * computed over exactly those bytes. One shared instance is used through Instance, and the general
 * overload casts its input, so any other request type throws InvalidCastException.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Amazon.Util;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Amazon.Runtime.Internal.Util;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Builds the delete as a POST to "/?delete" with the keys in a Delete document.
    /// </summary>
    public class DeleteFilesRequestMarshaller : IMarshaller<IRequest, DeleteFilesRequest>, IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        private static DeleteFilesRequestMarshaller _instance;

        public static DeleteFilesRequestMarshaller Instance
        {
            get
            {
                // Created on first access and reused after that.
                if (_instance == null)
                    _instance = new DeleteFilesRequestMarshaller();
                return _instance;
            }
        }

        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return this.Marshall((DeleteFilesRequest)input);
        }

        public IRequest Marshall(DeleteFilesRequest deleteFilesRequest)
        {
            IRequest request = new DefaultRequest(deleteFilesRequest, "SMEV-S3");
            request.HttpMethod = "POST";
            request.ResourcePath = "/";
            // Together with the "/" path this gives "/?delete".
            request.AddSubResource("delete");

            var body = new StringWriter();
            // A declaration written through a StringWriter would name UTF-16, while the body is
            // sent as UTF-8, so it is left out.
            using (var writer = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Delete", "http://s3.amazonaws.com/doc/2006-03-01/");
                // Only each object's key is written; an empty Objects list gives an empty Delete
                // element.
                foreach (var key in deleteFilesRequest.Objects)
                {
                    writer.WriteStartElement("Object");
                    writer.WriteElementString("Key", key.Key);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            // The content is fixed before the hash, so the MD5 covers exactly the bytes that are
            // sent.
            request.Content = Encoding.UTF8.GetBytes(body.ToString());
            request.Headers["Content-Type"] = "application/xml";
            // The header is the Base64 text of the raw MD5 digest.
            request.Headers["Content-MD5"] = Convert.ToBase64String(CryptoUtilFactory.CryptoInstance.ComputeMD5Hash(request.Content));
            return request;
        }
    }
}
