/*
 * An S3 client subclass that exposes four file operations: list, download, upload and delete. Each
 * operation builds its own request subtype. It then pairs that request with a singleton marshaller
 * and unmarshaller through InvokeOptions and hands it to the inherited Invoke pipeline, which
 * sends the request and maps the reply into the matching response type. All calls share the
 * credentials and endpoint fixed at construction from HttpS3Config.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Amazon.S3;

using Amazon.Runtime.Internal.Transform;
using System.Collections.Generic;

using Amazon.Runtime.Internal;
using Amazon.Runtime;

using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;

using Amazon.Util;


namespace Microservices.Smev3Channels.HttpS3API
{
    public class HttpS3Client : AmazonS3Client, IHttpS3Client
    {
        /// <summary>
        /// Login and Password are passed as the access key and secret key, with the same object
        /// supplying endpoint settings.
        /// </summary>
        public HttpS3Client(HttpS3Config clientConfig)
            : base(clientConfig.Login, clientConfig.Password, clientConfig)
        {
        }

        /// <summary>
        /// The request carries no bucket or options, so the listing marshaller emits a bare GET
        /// with no query parameters.
        /// </summary>
        public ListFilesResponse ListFiles()
        {
            ListFilesRequest request = new ListFilesRequest();

            InvokeOptions options = new InvokeOptions
            {
                RequestMarshaller = ListFilesRequestMarshaller.Instance,
                ResponseUnmarshaller = ListFilesResponseUnmarshaller.Instance,
            };

            return Invoke<ListFilesResponse>(request, options);
        }
        public DownloadFileResponse DownloadFile(string fileKey)
        {
            DownloadFileRequest request = new DownloadFileRequest();
            request.Key = fileKey;

            InvokeOptions options = new InvokeOptions
            {
                RequestMarshaller = DownloadFileRequestMarshaller.Instance,
                ResponseUnmarshaller = DownloadFileResponseUnmarshaller.Instance,
            };

            return Invoke<DownloadFileResponse>(request, options);
        }
        public UploadFileResponse UploadFile(string fileKey, Stream fileStream)
        {
            UploadFileRequest request = new UploadFileRequest();
            request.Key = fileKey;
            request.InputStream = fileStream;

            InvokeOptions options = new InvokeOptions
            {
                RequestMarshaller = UploadFileRequestMarshaller.Instance,
                ResponseUnmarshaller = UploadFileResponseUnmarshaller.Instance,
            };

            return Invoke<UploadFileResponse>(request, options);
        }
        /// <summary>
        /// The keys are materialized once and added in their given order. An empty sequence still
        /// sends a delete request with no keys.
        /// </summary>
        public DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys)
        {
            DeleteFilesRequest request = new DeleteFilesRequest();
            // Duplicate keys are not filtered; each one is added as given.
            fileKeys.ToList().ForEach((key) => request.AddKey(key));

            InvokeOptions options = new InvokeOptions
            {
                RequestMarshaller = DeleteFilesRequestMarshaller.Instance,
                ResponseUnmarshaller = DeleteFilesResponseUnmarshaller.Instance,
            };

            return Invoke<DeleteFilesResponse>(request, options);
        }        
    }
}
