using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Own type so the marshaller's cast accepts it.
    /// </summary>
    public class DownloadFileRequest : GetObjectRequest
    {
    }
}
