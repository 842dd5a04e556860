/*
 * Converts a listing request into a GET request for the "SMEV-S3" service. No resource path is
 * set, so the call targets the endpoint root. Each listing option becomes a query parameter or
 * header only when it holds a value, so a default request sends none. The single shared instance
 * is created lazily on first access.
 */
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Amazon.Runtime;

using Amazon.Util;

using Amazon.S3.Internal;
using Amazon.S3.Model.Internal.MarshallTransformations;

namespace Microservices.Smev3Channels.HttpS3API
{
    public class ListFilesRequestMarshaller : IMarshaller<IRequest, ListFilesRequest>, IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        private static ListFilesRequestMarshaller _instance;

        public static ListFilesRequestMarshaller Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ListFilesRequestMarshaller();
                return _instance;
            }
        }
        
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            // Entry point used by the SDK pipeline. Passing any request type other than
            // ListFilesRequest throws InvalidCastException.
            return this.Marshall((ListFilesRequest)input);
        }
        
        public IRequest Marshall(ListFilesRequest listFilesRequest)
        {
            IRequest request = new DefaultRequest(listFilesRequest, "SMEV-S3");
            request.HttpMethod = "GET";
            // Makes the added parameters travel in the URL query string rather than in a form
            // body.
            request.UseQueryString = true;

			if (listFilesRequest.RequestPayer != null)
				request.Headers.Add("x-amz-request-payer", listFilesRequest.RequestPayer?.ToString());

			if (!string.IsNullOrWhiteSpace(listFilesRequest.ExpectedBucketOwner))
				request.Headers.Add("x-amz-expected-bucket-owner", listFilesRequest.ExpectedBucketOwner);

			// Several attribute names are joined into a single header value.
			if (listFilesRequest.OptionalObjectAttributes.Count > 0)
				request.Headers.Add("x-amz-optional-object-attributes", AWSSDKUtils.Join(listFilesRequest.OptionalObjectAttributes));

			if (listFilesRequest.Delimiter != null)
				request.Parameters.Add("delimiter", listFilesRequest.Delimiter);

			if (listFilesRequest.Marker != null)
				request.Parameters.Add("marker", listFilesRequest.Marker);

			// Zero or a negative MaxKeys is treated as unset, so the server's default page size
			// applies.
			if (listFilesRequest.MaxKeys > 0)
				request.Parameters.Add("max-keys", listFilesRequest.MaxKeys.ToString());

			if (listFilesRequest.Prefix != null)
				request.Parameters.Add("prefix", listFilesRequest.Prefix?.ToString());

			if (listFilesRequest.Encoding != null)
				request.Parameters.Add("encoding-type", listFilesRequest.Encoding?.ToString());

			return request;
        }
    }
}
