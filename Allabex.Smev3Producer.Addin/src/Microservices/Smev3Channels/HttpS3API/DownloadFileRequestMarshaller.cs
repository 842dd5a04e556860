/*
 * Turns a DownloadFileRequest into a GET for the "SMEV-S3" service whose path is "/" followed by
 * the key. The key must be non-empty. One shared instance is used through Instance, and the
 * general overload casts its input, so other request types throw InvalidCastException.
 */
using System;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Builds the download as a GET of "/" + Key.
    /// </summary>
    public class DownloadFileRequestMarshaller : IMarshaller<IRequest, DownloadFileRequest>, IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        private static DownloadFileRequestMarshaller _instance;

        public static DownloadFileRequestMarshaller Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DownloadFileRequestMarshaller();
                return _instance;
            }
        }

        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return this.Marshall((DownloadFileRequest)input);
        }

        public IRequest Marshall(DownloadFileRequest downloadFileRequest)
        {
            // Null and empty keys both fail here, before any request is built.
            if (string.IsNullOrEmpty(downloadFileRequest.Key))
                throw new ArgumentException("Key is a required property and must be set before making this call.", "DownloadFileRequest.Key");

            IRequest request = new DefaultRequest(downloadFileRequest, "SMEV-S3");
            request.HttpMethod = "GET";
            // The key is appended as given, so "a/b.xml" becomes "/a/b.xml" with no bucket in the
            // path.
            request.ResourcePath = string.Concat("/", downloadFileRequest.Key);
            return request;
        }
    }
}
