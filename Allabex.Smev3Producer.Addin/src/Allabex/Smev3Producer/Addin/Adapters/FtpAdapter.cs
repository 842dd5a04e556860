using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using BytesRoad.Net.Ftp;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Lib;

namespace Allabex.Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Представляет класс для работы с ФТП портом
    /// </summary>
    public class FtpAdapter : IDisposable
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public FtpAdapter(IMessageService service, ServiceChannel channel)
        {
            this.service = service;
            this.channel = channel;
        }

        private static readonly object SemaphorGenUuid = new object();

        private IMessageService service;

        private ServiceChannel channel;

        private List<NetworkConnection> networkConnections = new List<NetworkConnection>();

        /// <summary>
        /// возникает при передаче (загрузке) данных на сервер
        /// </summary>
        public event EventHandler<FtpProgressEventArgs> UploadProgress;

        /// <summary>
        /// возникает при получении (выгрузке) данных с сервера
        /// </summary>
        public event EventHandler<FtpProgressEventArgs> DownloadProgress;

        private void OnUploadProgress(FtpProgressEventArgs args)
        {
            EventHandler<FtpProgressEventArgs> progressChanged = UploadProgress;
            if (progressChanged != null)
                progressChanged(this, args);
        }

        void OnDownloadProgress(FtpProgressEventArgs args)
        {
            EventHandler<FtpProgressEventArgs> progressChanged = DownloadProgress;
            if (progressChanged != null)
                progressChanged(this, args);
        }

        /// <summary>
        /// Идентификатор подключения
        /// </summary>
        public Uri Url
        {
            get { return channel.Settings.FtpUrl; }
        }

        /// <summary>
        /// Прокси для подключения
        /// </summary>
        public WebProxy WebProxy
        {
            get
            {
                if(channel.Settings.UseWebProxy)
                {
                    ServiceInfo serviceInfo = service.GetInfo();
                    var webProxySettings = serviceInfo.WebProxySettings;
                    return webProxySettings.CreateWebProxy();
                }
                else
                    return null;
            }
        }


        /// <summary>
        /// Время ожидания ответа от сервиса (в мс)
        /// </summary>
        public int Timeout
        {
            get
            {
                return (int)channel.Settings.FtpTimeout.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Идентификатор пользователя для подключения к FTP
        /// </summary>
        public string Login
        {
            get { return channel.Settings.FtpLogin; }
        }

        /// <summary>
        /// Пароль для подключения к FTP
        /// </summary>
        public string Password
        {
            get { return channel.Settings.FtpPassword; }
        }


        /// <summary>
        /// Выполняет загрузку фала на ФТП и создает в ФТП директорию, управляя поведением токена ожидания
        /// </summary>
        /// <param name="filePath">Локальный путь к загружаемому файлу</param>
        /// <param name="shareCredentials">Данные сетевой авторизации при доступе к общей папке</param>
        /// <param name="reliable">Токен управления поведения ожидания при дисконекте</param>
        /// <param name="fileName">Имя для файла на сервере</param>
        /// <param name="dataToSend">Данные для отправки на сервер (если данные не переданы, то загрузка выполняется из локального файла)</param>
        /// <returns>Ftp директория и содержимое</returns>
        /// <remarks>
        /// Если данные не переданы в параметре dataToSend, то данные для загрузки выполняются из локального файла.
        /// При этом название файла на ftp совпадет с именем загружаемого файла, если явно не задано в параметре fileName
        /// 
        /// Метод генерирует директорию ftp в которой будет храниться файл, то есть загрузка выполняется в созданную директорию на сервере.
        /// Если предварительно задан параметр customContentId, то название директории будует соответствовать идентификатору, 
        /// иначе будет сгенерирован идентификтор на основе текущего времени.
        /// </remarks>
        public FtpUploadResult UploadFile(string filePath, NetworkCredential shareCredentials, ReliableToken reliable, string fileName = null, byte[] dataToSend = null, string customContentId = null)
        {
            var result = new FtpUploadResult();

            Guid guid;
            if (string.IsNullOrEmpty(customContentId))
            {
                lock (SemaphorGenUuid)
                {
                    guid = GuidGenerator.GenerateTimeBasedGuid();
                    Thread.Sleep(1);
                }
            }
            else
                guid = Guid.Parse(customContentId);

            var ftpDir = result.FtpDir = guid.ToString();

            #region Формирование сетевого пути к файлу и авторизация
            if (filePath.StartsWith("\\\\"))
            {
                // путь является сетевым и принадлежит общей папке
                if (shareCredentials == null)
                {
                    var userName = this.channel.Settings.ShareLogin;
                    var password = this.channel.Settings.SharePassword;
                    shareCredentials = new NetworkCredential(userName, password);
                }

                var shareDir = Path.GetDirectoryName(filePath);
                FileAdapter.OpenShareConnection(shareDir, shareCredentials);
            }
            else if (this.channel.Settings.SharePath.StartsWith("\\\\"))
            {
                // путь является относительным и принадлежит общей папке
                var shareDir = this.channel.Settings.SharePath;

                filePath = Path.Combine(shareDir, "REQUEST", filePath);

                var userName = this.channel.Settings.ShareLogin;
                var password = this.channel.Settings.SharePassword;
                shareCredentials = new NetworkCredential(userName, password);

                FileAdapter.OpenShareConnection(shareDir, shareCredentials);
            }
            else
            {
                // путь является локальным относительно входной папки smev3 связиста
                filePath = Path.Combine(this.channel.Settings.SharePath, filePath);
            }
            #endregion

            var waiting = new WaitingToken(reliable);
            var task = Task.Factory.StartNew((Func<Exception>)(() => {
                try
                {
                    var fileStream = dataToSend == null
                                    ? FileAdapter.ReadFile(filePath)
                                    : new MemoryStream(dataToSend);
                    using (fileStream)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            fileStream.CopyTo(memoryStream);

                            // вычисление хэша для созданного файла
                            result.FileHash = channel.GetHash(memoryStream.ToArray());

                            memoryStream.Position = 0;
                            // вычисление подписи для созданного файла
                            result.FileSignature = channel.SignData(memoryStream.ToArray(), true);
                        }

                        #region Сначала сохраняем файл на FTP сервере

                        fileStream.Position = 0;

                        BytesRoad.Net.Ftp.FtpResponse response;
                        var ftp = OpenFtpConnection(out response);
                        try
                        {
                            fileName = fileName ?? Path.GetFileName(filePath);
                            // возвращаемая директория может содержать разделители по краям, обрезаем их
                            var currentDir =
                                ftp.CreateDirectory(Timeout, ftpDir).Trim(new[] { '\\', '/' });

                            var ftpFilePath = Path.Combine(currentDir, fileName).Replace('\\', '/');
                            result.FtpFilePath = ftpFilePath;

                            ftp.DataTransfered += (s, e) =>
                            {
                                try
                                {
                                    FtpProgressEventArgs args = new FtpProgressEventArgs
                                        {
                                            FileName = fileName,
                                            FileSize =
                                                (int) fileStream.Length,
                                            TransferedSize =
                                                e.WholeTransfered
                                        };

                                    OnUploadProgress(args);
                                }
                                catch(Exception ex)
                                {
                                    if(channel.IsTrace)
                                        channel.LogTrace(ex.ToString());
                                    channel.SetError(ex.Wrap());
                                }
                            };
                            ftp.PutFile(Timeout, ftpFilePath, fileStream);
                        }
                        finally
                        {
                            CloseFtpConnection(ftp);
                            ftp.Dispose();
                        }
                        #endregion
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }), waiting.CancelToken);

            try
            {
                var tasks = new[] { task };
                Task.WaitAll(tasks, waiting.CancelToken);

                if (task.Result != null)
                    throw task.Result;
            }
            finally
            {
                waiting.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Выполняет загрузку содержимого ftp директории, управляя поведением токена ожидания
        /// </summary>
        /// <param name="ftpDir">Сетевое имя ftp папки с файлом</param>
        /// <param name="fileName">Имя или путь к файлу для выгрузки (весь путь от директории)</param>
        /// <param name="ftpLogin">Логин для доступа к FTP сереверу</param>
        /// <param name="ftpPassword">Пароль для доступа к FTP серверу</param>
        /// <remarks>
        /// Данный метод выполняет работу в 2 этапа. Сначала выполняет поиск в директории заданного имени файла. 
        /// Если находит - выполняет скачку данных. Если не находит файл по имени, тогда пытается найти файл в директории ftpDir. 
        /// Если не найдены ни файл, ни директория - возбуждает ошибку.
        /// </remarks>
        public FtpDownloadResult DownloadFile(string ftpDir, string fileName, string ftpLogin, string ftpPassword, ReliableToken reliable)
        {
            var result = new FtpDownloadResult();

            var waiting = new WaitingToken(reliable);
            var task = Task.Factory.StartNew((Func<Exception>)(() => {
                FtpClient ftp;
                try
                {
                    BytesRoad.Net.Ftp.FtpResponse response;
                    ftp = OpenFtpConnection(ftpLogin, ftpPassword, out response);
                    try
                    {
                        var ftpPath = ftpDir.Trim(new[] { '\\', '/' });
                        fileName = fileName.Trim(new[] { '\\', '/' });

                        // попытка найти файл
                        var found = ftp.GetDirectoryList(Timeout).FirstOrDefault(fi => fi.Name.Equals(fileName) || fi.Name.Equals(ftpPath));
                        if(found == null)
                            throw new FtpException(string.Format("Не удалось найти содержимое Ftp (по директории {0} и по имени файла {1})", ftpPath, fileName));

                        FtpItem fileItem = null;
                        String ftpFile = null;
                        if(found.Name.Equals(fileName))
                        {
                            fileItem = found;
                            ftpFile = fileName.Replace('\\', '/');
                        }
                        else
                        {
                            // найдена директория, поиск файла в ней по имени
                            fileItem =
                                ftp.GetDirectoryList(Timeout, ftpPath.Replace('\\', '/')).FirstOrDefault(
                                    fi => fi.Name.Equals(fileName));

                            ftpFile = Path.Combine(ftpPath, fileName).Replace('\\', '/');
                        }

                        result.FtpFileName = ftpFile;

                        var fileSize = fileItem != null ? fileItem.Size : 0;

                        ftp.DataTransfered += (s, e) =>
                            {
                                try
                                {

                                    FtpProgressEventArgs args = new FtpProgressEventArgs
                                        {
                                            FileName =
                                                ftpFile,
                                            FileSize =
                                                (int)fileSize,
                                            TransferedSize =
                                                e.WholeTransfered
                                        };

                                    OnDownloadProgress(args);
                                }
                                catch (Exception ex)
                                {
                                    if (channel.IsTrace)
                                        channel.LogTrace(ex.ToString());
                                    channel.SetError(ex.Wrap());
                                }
                            };


                        result.FileContent = ftp.GetFile(Timeout, ftpFile);
                    }
                    finally
                    {
                        CloseFtpConnection(ftp);
                        ftp.Dispose();
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    return ex;
                }
            }), waiting.CancelToken);

            try
            {
                var tasks = new[] { task };
                Task.WaitAll(tasks, waiting.CancelToken);

                if (task.Result != null)
                {
                    if (task.Result is FtpErrorException)
                    {
                        var ex = (FtpErrorException)task.Result;
                        var message = string.Format("Код ошибки: {0}", ex.Code);
                        if (ex.Response != null)
                            message += Environment.NewLine + ex.Response.RawString;

                        throw new FtpException(message, task.Result);
                    }

                    throw task.Result;
                }
                    
            }
            finally
            {
                waiting.Dispose();
            }

            return result;
        }

        private FtpClient OpenFtpConnection(out BytesRoad.Net.Ftp.FtpResponse response)
        {
            return OpenFtpConnection(this.Login, this.Password, out response); 
        }

        private FtpClient OpenFtpConnection(string login, string password, out BytesRoad.Net.Ftp.FtpResponse response)
        {
            FtpClient ftp = null;
            try
            {
                ftp = new FtpClient
                    {
                        PassiveMode = true,
                        UsedEncoding = Encoding.UTF8
                    };

                var webProxy = this.WebProxy;
                if (webProxy != null && webProxy.Address != null)
                {
                    var proxyInfo = new FtpProxyInfo();
                    proxyInfo.Type = FtpProxyType.Socks5;
                    proxyInfo.Server = webProxy.Address.Host;
                    proxyInfo.Port = webProxy.Address.Port;
                    var proxyNetworkCredential = webProxy.Credentials as NetworkCredential;
                    if (proxyNetworkCredential != null)
                    {
                        proxyInfo.User = proxyNetworkCredential.UserName;
                        proxyInfo.Password = proxyNetworkCredential.Password;
                    }

                    ftp.ProxyInfo = proxyInfo;
                }

                response = ftp.Connect(Timeout, Url.Host, Url.Port);

                ftp.Login(Timeout, login, password);
                return ftp;
            }
            catch (Exception ex)
            {
                ftp?.Dispose();
                if (ex is FtpTimeoutException || ex is System.Net.Sockets.SocketException)
                    throw new ConnectionException(string.Format("Ошибка подключения к Ftp серверу {0}.", Url), ex);

                throw;
            }
        }

        private void CloseFtpConnection(FtpClient ftp)
        {
            try
            {
                ftp.Disconnect(Timeout);
            }
            catch
            {

            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            service = null;
            channel = null;
        }
        #endregion
    }

    /// <summary>
    /// Представляет класс с результатами получения файлов по ftp
    /// </summary>
    public class FtpDownloadResult
    {
        /// <summary>
        /// Полное имя файла на ftp сервере
        /// </summary>
        public string FtpFileName { get; set; }

        /// <summary>
        /// Содержимое файла
        /// </summary>
        public byte[] FileContent { get; set; }
    }

    /// <summary>
    /// Представляет класс аргументов обработчика события передачи данных по ftp
    /// </summary>
    public class FtpProgressEventArgs : EventArgs
    { 
        public string FileName { get; set; }

        public int FileSize { get; set; }

        public int TransferedSize { get; set; }

        public int Percent
        {
            get { return (int)(((float)TransferedSize / FileSize) * 100); }
        }
    }

    /// <summary>
    /// Представляет класс с результатами отправки файлов по ftp
    /// </summary>
    public class FtpUploadResult
    {
        /// <summary>
        /// Ftp директория
        /// </summary>
        public string FtpDir { get; set; }

        /// <summary>
        /// Полный путь к файлу на ftp сервере
        /// </summary>
        public string FtpFilePath { get; set; }

        /// <summary>
        /// Хэш созданного файла
        /// </summary>
        public byte[] FileHash { get; set; }

        /// <summary>
        /// Подпись созданного файла
        /// </summary>
        public byte[] FileSignature { get; set; }
    }
}
