// Stand-in for the maker's upload service client (Allabex.UploadService.Client): posts a file to
// the service's UploadService.ashx/UploadFile handler and gives the service's answer, the link of
// the stored file.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Allabex.UploadService.Client.DTO
{
    public class UploadFileInfo
    {
        public string FileName { get; set; }
        public string Checksum { get; set; }
        public long Size { get; set; }
    }
}

namespace Allabex.UploadService.Client
{
    public class UploadClient
    {
        NetworkCredential credential;

        public UploadClient(string url) { Url = url; }

        public string Url { get; }
        public X509CertificateCollection ClientCertificates { get; set; } = new X509CertificateCollection();

        public void Login(string login, string password) => credential = new NetworkCredential(login, password);

        /// <summary>Uploads the file; gives the link the service answers with.</summary>
        public string UploadFile(string system, DTO.UploadFileInfo info, Stream data, bool overwrite, bool temporary)
        {
            var query = $"system={Uri.EscapeDataString(system)}&fileName={Uri.EscapeDataString(info.FileName)}&checksum={Uri.EscapeDataString(info.Checksum ?? "")}&size={info.Size}";
            var request = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/UploadService.ashx/UploadFile?" + query);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.Credentials = credential;
            request.PreAuthenticate = credential != null;
            request.ClientCertificates = ClientCertificates;
            using (var body = request.GetRequestStream()) data.CopyTo(body);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd().Trim();
        }
    }
}
