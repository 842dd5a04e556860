using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Own type so Invoke&lt;DeleteFilesResponse&gt; can return the custom unmarshaller's result.
    /// </summary>
    public class DeleteFilesResponse : DeleteObjectsResponse
    {
    }
}
