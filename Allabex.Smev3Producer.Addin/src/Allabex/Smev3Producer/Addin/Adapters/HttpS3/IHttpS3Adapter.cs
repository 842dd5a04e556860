/*
 * Contract for uploading, downloading, listing and deleting files in HTTP S3 storage.
 * HttpS3Adapter implements it on top of an IHttpS3Client.
 */
using System.Collections.Generic;
using Microservices.Smev3Channels.HttpS3API;
using ServiceChannelSettings = Allabex.Smev3Producer.Addin.ServiceChannelSettings;

namespace Allabex.Smev3Producer.Addin.Adapters.HttpS3
{
    public interface IHttpS3Adapter
    {
        UploadFileResponse UploadFile(string filePath, string fileName = null, byte[] dataToSend = null, string customContentId = null);
        DownloadFileResponse DownloadFile(string login, string password, string fileName, string fileKey);
        ListFilesResponse ListFiles();
        DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys);
		void SetSettings(ServiceChannelSettings settings);
	}
}
