/*
 * PutObjectResponse subtype with extra settable fields for an S3 directory, file path, file hash
 * and signature bytes.
 */
using System.Xml.Serialization;

using Ionic.Zip;

using Amazon.S3.Model;

using Allabex.WinCrypto;


namespace Microservices.Smev3Channels.HttpS3API
{
    public class UploadFileResponse : PutObjectResponse
    {
        public string S3Dir { get; set; }
        public string S3FilePath { get; set; }
        public byte[] FileHash { get; set; }
        public byte[] FileSignature { get; set; }
   }
}
