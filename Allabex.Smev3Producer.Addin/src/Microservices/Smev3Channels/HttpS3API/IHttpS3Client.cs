/*
 * Operations of an HTTP S3 client: list, download and upload by key, and bulk delete.
 * HttpS3Adapter builds one per upload or download and calls these.
 */
using System.Collections.Generic;
using System.IO;
using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    public interface IHttpS3Client
    {
        ListFilesResponse ListFiles();

        DownloadFileResponse DownloadFile(string fileKey);

        UploadFileResponse UploadFile(string fileKey, Stream fileStream);
        
        DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys);
    }
}
