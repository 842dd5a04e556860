/*
 * Adapts the stock S3 response unmarshallers to this API's own response types. The generic base
 * runs the stock unmarshaller, then copies every instance field of its result into a new TResponse
 * by reflection. The streaming flag and error handling are passed through from the stock
 * unmarshaller. Each subclass pairs one response type with one stock unmarshaller and is used as a
 * single instance.
 */
using System;
using System.Net;
using System.Reflection;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Transform;
using Amazon.S3.Model.Internal.MarshallTransformations;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Reads an answer with the stock S3 unmarshaller and hands it on as this API's own response type.
    /// </summary>
    public abstract class HttpS3ResponseUnmarshaller<TResponse> : S3ReponseUnmarshaller where TResponse : AmazonWebServiceResponse, new()
    {
        private readonly S3ReponseUnmarshaller _stock;

        protected HttpS3ResponseUnmarshaller(S3ReponseUnmarshaller stock)
        {
            _stock = stock;
        }

        /// <summary>
        /// Follows the stock flag, so a response whose body is a stream stays a stream.
        /// </summary>
        public override bool HasStreamingProperty => _stock.HasStreamingProperty;

        public override AmazonWebServiceResponse Unmarshall(XmlUnmarshallerContext context)
        {
            var stockResponse = _stock.Unmarshall(context);
            // Walks from the stock result's type up to object; each field is set on the new
            // object, which works only where TResponse has those fields, as when it derives from
            // the stock type, as DownloadFileResponse derives from GetObjectResponse.
            var response = new TResponse();
            // Fields are copied along the stock type's chain, so read-only members come along too.
            for (var type = stockResponse.GetType(); type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(response, field.GetValue(stockResponse));
            // Fields that only TResponse declares, such as S3FileName and FileContent, keep their
            // default values here.
            return response;
        }

        public override AmazonServiceException UnmarshallException(XmlUnmarshallerContext context, Exception innerException, HttpStatusCode statusCode)
        {
            // Error answers are turned into exceptions exactly as the stock unmarshaller does.
            return _stock.UnmarshallException(context, innerException, statusCode);
        }
    }

    public class ListFilesResponseUnmarshaller : HttpS3ResponseUnmarshaller<ListFilesResponse>
    {
        /// <summary>
        /// Created once, when the class is first used, and shared from then on.
        /// </summary>
        public static ListFilesResponseUnmarshaller Instance { get; } = new ListFilesResponseUnmarshaller();

        private ListFilesResponseUnmarshaller() : base(ListObjectsResponseUnmarshaller.Instance) { }
    }

    public class DownloadFileResponseUnmarshaller : HttpS3ResponseUnmarshaller<DownloadFileResponse>
    {
        public static DownloadFileResponseUnmarshaller Instance { get; } = new DownloadFileResponseUnmarshaller();

        /// <summary>
        /// Pairs DownloadFileResponse with the stock GetObject unmarshaller, whose result type is
        /// its base type.
        /// </summary>
        private DownloadFileResponseUnmarshaller() : base(GetObjectResponseUnmarshaller.Instance) { }
    }

    public class UploadFileResponseUnmarshaller : HttpS3ResponseUnmarshaller<UploadFileResponse>
    {
        public static UploadFileResponseUnmarshaller Instance { get; } = new UploadFileResponseUnmarshaller();

        private UploadFileResponseUnmarshaller() : base(PutObjectResponseUnmarshaller.Instance) { }
    }

    public class DeleteFilesResponseUnmarshaller : HttpS3ResponseUnmarshaller<DeleteFilesResponse>
    {
        public static DeleteFilesResponseUnmarshaller Instance { get; } = new DeleteFilesResponseUnmarshaller();

        /// <summary>
        /// Pairs DeleteFilesResponse with the stock DeleteObjects unmarshaller, whose result type
        /// is its base type.
        /// </summary>
        private DeleteFilesResponseUnmarshaller() : base(DeleteObjectsResponseUnmarshaller.Instance) { }
    }
}
