// Stand-in for the BytesRoad.Net.Ftp client library: the calls the SMEV3 producer add-in makes
// (connect, login, make a folder, put, get and list files), handing on to the framework's
// FtpWebRequest; Connect checks that the server greets, and then a connection is the server address
// and login that each request uses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BytesRoad.Net.Ftp
{
    public enum FtpProxyType { None, Socks4, Socks4a, Socks5, HttpConnect }

    public class FtpProxyInfo
    {
        public FtpProxyType Type { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public class FtpResponse
    {
        public FtpResponse(int code, string rawString) { Code = code; RawString = rawString; }
        public int Code { get; }
        public string RawString { get; }
    }

    public class FtpItem
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }

    public class DataTransferedEventArgs : EventArgs
    {
        public DataTransferedEventArgs(long wholeTransfered) { WholeTransfered = (int)wholeTransfered; }
        public int WholeTransfered { get; }
    }

    public class FtpException : Exception
    {
        public FtpException(string message) : base(message) { }
        public FtpException(string message, Exception inner) : base(message, inner) { }
    }

    public class FtpErrorException : FtpException
    {
        public FtpErrorException(string message, FtpResponse response, Exception inner) : base(message, inner) { Response = response; }
        public FtpResponse Response { get; }
        public int Code => Response?.Code ?? 0;
    }

    public class FtpTimeoutException : FtpException
    {
        public FtpTimeoutException(string message, Exception inner) : base(message, inner) { }
    }

    public class FtpClient : IDisposable
    {
        Uri server;
        NetworkCredential credential;

        public bool PassiveMode { get; set; } = true;
        public Encoding UsedEncoding { get; set; } = Encoding.UTF8;
        /// <summary>
        /// ProxyInfo is set but never read in this stub, which always connects directly because
        /// each request's Proxy is null. The library's client goes through the proxy this
        /// describes.
        /// </summary>
        public FtpProxyInfo ProxyInfo { get; set; }
        public event EventHandler<DataTransferedEventArgs> DataTransfered;

        /// <summary>Connects to the server within the timeout and gives its greeting; a refused connection throws SocketException, a timeout FtpTimeoutException.</summary>
        public FtpResponse Connect(int timeout, string host, int port)
        {
            port = port <= 0 ? 21 : port;
            // The socket is closed as soon as the greeting is read. A library client keeps this
            // control connection for the login and later commands; here each later call opens its
            // own connection through FtpWebRequest.
            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(host, port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(timeout > 0 ? timeout : System.Threading.Timeout.Infinite))
                    throw new FtpTimeoutException($"Нет ответа от {host}:{port} за {timeout} мс", null);
                client.EndConnect(connect);
                client.ReceiveTimeout = timeout;
                string line;
                try
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    // A greeting of several lines ends with the line "<code> <text>".
                    do line = reader.ReadLine() ?? throw new FtpException($"{host}:{port} закрыл соединение");
                    while (!(line.Length > 3 && line[3] == ' '));
                }
                catch (IOException ex)
                {
                    throw new FtpTimeoutException($"Нет приветствия от {host}:{port} за {timeout} мс", ex);
                }
                server = new UriBuilder("ftp", host, port).Uri;
                return new FtpResponse(int.Parse(line.Substring(0, 3)), line);
            }
        }

        public void Login(int timeout, string user, string password)
        {
            credential = new NetworkCredential(string.IsNullOrEmpty(user) ? "anonymous" : user, password ?? "");
            Call(timeout, "", WebRequestMethods.Ftp.PrintWorkingDirectory, null);
        }

        /// <summary>Makes the folder; gives its path.</summary>
        public string CreateDirectory(int timeout, string path)
        {
            Call(timeout, path, WebRequestMethods.Ftp.MakeDirectory, null);
            return "/" + path.Trim('/');
        }

        public void PutFile(int timeout, string path, Stream data) => Call(timeout, path, WebRequestMethods.Ftp.UploadFile, data);

        public byte[] GetFile(int timeout, string path) => Call(timeout, path, WebRequestMethods.Ftp.DownloadFile, null);

        public FtpItem[] GetDirectoryList(int timeout) => GetDirectoryList(timeout, "");

        public FtpItem[] GetDirectoryList(int timeout, string path)
        {
            var text = UsedEncoding.GetString(Call(timeout, path.TrimEnd('/') + "/", WebRequestMethods.Ftp.ListDirectoryDetails, null));
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseLine).Where(i => i != null).ToArray();
        }

        /// <summary>A line of a Unix listing: rights, links, owner, group, size, date (3 fields), name.</summary>
        static FtpItem ParseLine(string line)
        {
            var parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 9 ? null : new FtpItem { Name = parts[8], Size = long.TryParse(parts[4], out var size) ? size : 0 };
        }

        public void Disconnect(int timeout) { server = null; }

        public void Dispose() { server = null; }

        byte[] Call(int timeout, string path, string method, Stream upload)
        {
            if (server == null) throw new InvalidOperationException("Нет соединения с Ftp сервером");
            var request = (FtpWebRequest)WebRequest.Create(new Uri(server, path.TrimStart('/')));
            request.Method = method;
            request.Credentials = credential;
            request.UsePassive = PassiveMode;
            request.UseBinary = true;
            request.Timeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite; // 0: no timeout
            request.Proxy = null;
            try
            {
                if (upload != null)
                    using (var stream = request.GetRequestStream()) Copy(upload, stream);
                using (var response = (FtpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var result = new MemoryStream())
                {
                    Copy(stream, result);
                    return result.ToArray();
                }
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.Timeout)
            {
                throw new FtpTimeoutException(ex.Message, ex);
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse response)
            {
                throw new FtpErrorException(ex.Message, new FtpResponse((int)response.StatusCode, response.StatusDescription), ex);
            }
        }

        void Copy(Stream from, Stream to)
        {
            var buffer = new byte[81920];
            long whole = 0;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                DataTransfered?.Invoke(this, new DataTransferedEventArgs(whole += read));
            }
        }
    }
}
