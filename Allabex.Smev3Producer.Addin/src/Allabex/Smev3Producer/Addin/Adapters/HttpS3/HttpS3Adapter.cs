/*
 * Moves files between this service channel and an HTTP S3 store. Uploads are hashed and signed
 * through the channel, stored under a GUID folder and confirmed by listing. Downloads fall back
 * through shorter keys and then a listing search. The endpoint and upload credentials come from
 * the channel settings, while downloads take their own login and password. Each UploadFile or
 * DownloadFile call builds a fresh client and keeps it in a field, and ListFiles and DeleteFiles
 * reuse that client, so one of those two calls must come first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Allabex.RemoteMessaging.Services;
using Allabex.Smev3Producer.Addin;
using Microservices.Smev3Channels.HttpS3API;

using ServiceChannelSettings = Allabex.Smev3Producer.Addin.ServiceChannelSettings;

namespace Allabex.Smev3Producer.Addin.Adapters.HttpS3
{
    public class HttpS3Adapter : IHttpS3Adapter
    {
        /// <summary>
        /// Replaced on every UploadFile and DownloadFile call, so ListFiles and DeleteFiles work
        /// against whichever client was built last, with its credentials.
        /// </summary>
        private IHttpS3Client _httpS3Client;
        private readonly Amazon.Runtime.Internal.Util.ILogger _logger;
        private IMessageService service;
        private ServiceChannel channel;

        public HttpS3Adapter(IMessageService service, ServiceChannel channel)
        {
            this.service = service;
            this.channel = channel;
        }

        /// <summary>
        /// These three are read from the channel settings on each access rather than cached.
        /// </summary>
        public string Url => channel.Settings.HttpS3Url;
        public string Login => channel.Settings.HttpS3Login;
        public string Password => channel.Settings.HttpS3Password;

        /// <summary>
        /// A new proxy object is built from the service info on every read, not cached.
        /// </summary>
        public WebProxy WebProxy
        {
            get
            {
                if (channel.Settings.UseWebProxy) // условие использования прокси-сервера
                {
                    ServiceInfo serviceInfo = service.GetInfo();
                    WebProxySettings webProxySettings = serviceInfo.WebProxySettings;
                    return webProxySettings.CreateWebProxy();
                }
                return null;
            }
        }

        public void SetSettings(ServiceChannelSettings settings)
        {
        }

        public UploadFileResponse UploadFile(string filePath, string fileName = null, byte[] dataToSend = null, string customContentId = null)
        {
            var response = new UploadFileResponse();
            // Guid.Parse runs outside the try, so a customContentId that is not a GUID surfaces as
            // FormatException rather than as the wrapped exception below. With no id, a time-based
            // GUID names the folder.
            var guid = string.IsNullOrEmpty(customContentId) ? GuidGenerator.GenerateTimeBasedGuid() : Guid.Parse(customContentId);
            try
            {
                using (var stream = dataToSend == null ? FileAdapter.ReadFile(filePath) : new MemoryStream(dataToSend))
                using (var memoryStream = new MemoryStream())
                {
                    // Buffers the whole payload so the hash and signature cover exactly the bytes
                    // that get uploaded.
                    stream.CopyTo(memoryStream);
                    response.FileHash = channel.GetHash(memoryStream.ToArray());
                    memoryStream.Position = 0;
                    response.FileSignature = channel.SignData(memoryStream.ToArray(), true);
                    // Rewinds the source stream, which CopyTo left at its end, so the upload sends
                    // from the first byte.
                    stream.Position = 0;
                    // An explicit fileName wins. Otherwise the name comes from filePath, which,
                    // when dataToSend is set, serves only for this name and the error messages.
                    fileName = fileName ?? Path.GetFileName(filePath);
                    var dir = response.S3Dir = guid.ToString();
                    // With fileName report.xml, both the S3 path and the key are
                    // "<guid>/report.xml". The Replace matters only where Path.Combine inserts a
                    // backslash.
                    var s3filePath = response.S3FilePath = Path.Combine(dir, fileName).Replace("\\", "/");
                    var fileKey = $"{guid}/{fileName}";
                    var s3Config = new HttpS3Config()
                    {
                        ServiceURL = Url,
                        Login = Login,
                        Password = Password
                    };
                    _httpS3Client = new HttpS3Client(s3Config);
                    var uploadFileResponse = _httpS3Client.UploadFile(fileKey, stream);
                    response.HttpStatusCode = uploadFileResponse.HttpStatusCode;

                    // Confirms the upload by listing; the match is on the uploaded key or the bare
                    // file name, so a file of that name in another folder does not pass.
                    var listFilesResponse = _httpS3Client.ListFiles();
                    var s3fileObject = listFilesResponse.S3Objects.FirstOrDefault(s3o =>
                        s3o.Key.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
                        s3o.Key.Equals(fileKey, StringComparison.OrdinalIgnoreCase));
                    if (s3fileObject == null)
                    {
                        throw new FileNotFoundException($"Файл {fileName} не был загружен в S3.");
                    }
                    return response;
                }
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                response.HttpStatusCode = ex.StatusCode;
                // Rethrows with the original exception's text in the message, not as
                // InnerException.
                throw new Amazon.S3.AmazonS3Exception($"Ошибка загрузки {filePath} на S3: {ex}");
            }
            catch (Exception ex)
            {
                // Also catches the FileNotFoundException above, so a failed confirmation reaches
                // callers as a plain Exception.
                throw new Exception($"Ошибка при процессе загрузки {filePath}: {ex}");
            }
        }

        public DownloadFileResponse DownloadFile(string login, string password, string fileName, string fileKey)
        {
            var response = new DownloadFileResponse();

            try
            {
                var s3Config = new HttpS3Config()
                {
                    ServiceURL = Url,
                    Login = login,
                    Password = password
                };

                // The new client with the caller's credentials replaces the field, so later
                // ListFiles and DeleteFiles calls use these credentials too.
                _httpS3Client = new HttpS3Client(s3Config);
                
                // Up to three attempts. For fileKey "abc/doc.pdf" and fileName "doc.pdf", it tries
                // the key "abc/doc.pdf", then "doc.pdf", then a listing search for a key equal to
                // "doc.pdf" or ending in "/doc.pdf".
                try
                {
                    return DownloadFileInternal(fileKey, fileName);
                }
                catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound && fileKey.Contains("/"))
                {
                    // Пробуем скачать без префикса
                    try
                    {
                        var fileNameOnly = Path.GetFileName(fileKey);
                        return DownloadFileInternal(fileNameOnly, fileName);
                    }
                    catch (Exception)
                    {
                        // Как последнюю попытку находим файл в списке
                        var listFilesResponse = _httpS3Client.ListFiles();
                        // SingleOrDefault throws when more than one listed key matches, and that
                        // exception ends in the general catch below.
                        var s3fileObject = listFilesResponse.S3Objects.SingleOrDefault(s3o =>
                            s3o.Key.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
                            s3o.Key.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));
                        
                        if (s3fileObject == null)
                        {
                            throw new FileNotFoundException($"Файл {fileName} не найден в S3.");
                        }
                        
                        // The file found in the listing is downloaded by its listed key.
                        return DownloadFileInternal(s3fileObject.Key, fileName);
                    }
                }
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                response.HttpStatusCode = ex.StatusCode;
                // Keeps the original as InnerException, unlike UploadFile.
                throw new Amazon.S3.AmazonS3Exception("Ошибка при скачивании файла " + fileKey + ": " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Общая ошибка при скачивании файла " + fileKey + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Downloads one key fully into memory and throws on any status other than 200, which the
        /// inner fallback in DownloadFile catches.
        /// </summary>
        private DownloadFileResponse DownloadFileInternal(string key, string fileName)
        {
            var response = new DownloadFileResponse();

            using (var downloadFileResponse = _httpS3Client.DownloadFile(key))
            {
                response.HttpStatusCode = downloadFileResponse.HttpStatusCode;

                if (downloadFileResponse.HttpStatusCode == HttpStatusCode.OK)
                {
                    using (var ms = new MemoryStream())
                    {
                        downloadFileResponse.ResponseStream.CopyTo(ms);
                        response.FileContent = ms.ToArray();
                        // Reports the caller's fileName, not the key actually used.
                        response.S3FileName = fileName;
                    }
                }
                else
                {
                    throw new Amazon.S3.AmazonS3Exception(
                        $"Ошибка при скачивании файла {key}, статус: {downloadFileResponse.HttpStatusCode}");
                }
            }

            return response;
        }

        public ListFilesResponse ListFiles()
        {
            try
            {
                // Uses the client from the last upload or download.
                return _httpS3Client.ListFiles();
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                throw new Amazon.S3.AmazonS3Exception("S3 ошибка: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Возникла ошибка при перечислении файлов с S3", ex);
            }
        }
        
        public DeleteFilesResponse DeleteFiles(System.Collections.Generic.IEnumerable<string> fileKeys)
        {
            try
            {
                // Same client dependency as ListFiles; the keys are passed to the client
                // unchanged.
                return _httpS3Client.DeleteFiles(fileKeys);
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                throw new Amazon.S3.AmazonS3Exception("S3 ошибка при удалении файлов: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Возникла ошибка при удалении файлов с S3", ex);
            }
        }
    }
}
