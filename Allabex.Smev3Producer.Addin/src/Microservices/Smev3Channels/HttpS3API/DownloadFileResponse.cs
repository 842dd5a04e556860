using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Adds the downloaded content and its file name to GetObject's result.
    /// </summary>
    public class DownloadFileResponse : GetObjectResponse
    {
        public string S3FileName { get; set; }
        public byte[] FileContent { get; set; }
    }
}
