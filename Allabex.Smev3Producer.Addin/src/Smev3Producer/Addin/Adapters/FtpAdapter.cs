/*
 * Moves files between local or network-share storage and an FTP server for one service channel,
 * taking the FTP address, credentials, timeout and share paths from the channel settings. Each
 * transfer runs on a background task that opens its own FTP connection, reports progress through
 * an event and disconnects in a finally block. Any exception comes back as the task's result, and
 * the calling thread waits using the reliable token's cancel token and then rethrows it. Each
 * upload goes into a new remote directory named by a time-based GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BytesRoad.Net.Ftp;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Adapters.Mail;
using Allabex.RemoteMessaging.Addin.Channels;
using Allabex.RemoteMessaging.Lib;
using NetSuit;

namespace Smev3Producer.Addin.Adapters
{
	public class FtpAdapter: IDisposable
	{
		/// <summary>
		/// This lock is shared by all instances, so GUID generation runs one call at a time across
		/// the process, and the short sleep inside it spaces consecutive calls apart in time.
		/// </summary>
		private static readonly object SemaphorGenUuid = new object();

		IMessageService service;
		ServiceChannel channel;

		List<NetworkConnection> networkConnections = new List<NetworkConnection>();

		#region Event

		public event EventHandler<FtpProgressEventArgs> UploadProgress;
		public event EventHandler<FtpProgressEventArgs> DownloadProgress;

		private void OnUploadProgress(FtpProgressEventArgs args)
		{
			var handler = UploadProgress;
			if (handler != null)
				handler(this, args);
		}

		private void OnDownloadProgress(FtpProgressEventArgs args)
		{
			var handler = DownloadProgress;
			if (handler != null)
				handler(this, args);
		}
		#endregion
		public FtpAdapter(IMessageService service, ServiceChannel channel)
		{
			this.service = service;
			this.channel = channel;
		}

		public Uri Url
		{
			get { return channel.Settings.FtpUrl; }
		}

		/// <summary>
		/// The proxy is rebuilt from the service info on every access, so each new connection reads
		/// the current settings; it is null when the channel does not use a proxy.
		/// </summary>
		public WebProxy WebProxy
		{
			get
			{
				if(channel.Settings.UseWebProxy)
				{
					var info = service.GetInfo();
					var settings = info.WebProxySettings;
					return settings.CreateWebProxy();
				}
				return null;
			}
		}

		/// <summary>
		/// Converts the channel's timeout span to the millisecond count that every FTP call takes;
		/// for example, 30 seconds gives 30000.
		/// </summary>
		public int Timeout
		{
			get { return (int) channel.Settings.FtpTimeout.TotalMilliseconds; }
		}

		public string Login
		{
			get { return channel.Settings.FtpLogin; }
		}

		public string Password
		{
			get { return channel.Settings.FtpPassword; }
		}

		/// <summary>
		/// Returns the remote directory, the remote path and the content hash. When dataToSend is
		/// given it is uploaded in place of the file, but filePath still supplies the default
		/// remote name and the share connection.
		/// </summary>
		public FtpUploadResult UploadFile(string filePath, NetworkCredential shareCredentials, ReliableToken reliable, string fileName = null, byte[] dataToSend = null)
		{
			var result = new FtpUploadResult();
			Guid generatedGuid;
// ReSharper disable InconsistentlySynchronizedField
			lock (SemaphorGenUuid)
// ReSharper restore InconsistentlySynchronizedField
			{
				generatedGuid = GuidGenerator.GenerateTimeBasedGuid();
				Thread.Sleep(1);
			}
			string ftpDir = result.FtpDir = generatedGuid.ToString();
			// A UNC path opens a connection to the share of its directory, using the channel's
			// share login when no credentials are passed.
			if (filePath.StartsWith(@"\\"))
			{
				if (shareCredentials == null)
				{
					var login = channel.Settings.ShareLogin;
					var password = channel.Settings.SharePassword;
					shareCredentials = new NetworkCredential(login, password);
				}
				var networkPath = Path.GetDirectoryName(filePath);
				FileAdapter.OpenShareConnection(networkPath, shareCredentials);
			}
			else if (channel.Settings.SharePath.StartsWith(@"\\"))
			{
				// A relative name under a UNC share root resolves inside its REQUEST folder, so
				// \\srv\in and a.xml give \\srv\in\REQUEST\a.xml; the credentials from settings
				// always apply here.
				var networkPath = channel.Settings.SharePath;
				filePath = Path.Combine(networkPath, "REQUEST", filePath);
				var login = channel.Settings.ShareLogin;
				var password = channel.Settings.SharePassword;
				shareCredentials = new NetworkCredential(login, password);
				FileAdapter.OpenShareConnection(networkPath, shareCredentials);
			}
			else
			{
				filePath = Path.Combine(channel.Settings.SharePath, filePath);
			}

			var waiting = new WaitingToken(reliable);
			var task = Task.Factory.StartNew(() =>
			{
				try
				{
					Stream fileStream;
					if (dataToSend == null)
					{
						fileStream = FileAdapter.ReadFile(filePath);
					}
					else
					{
						fileStream = new MemoryStream(dataToSend);
					}
					using (fileStream)
					using (var ms = new MemoryStream())
					{
						// The whole content is buffered so it can be hashed, then the source is
						// rewound so the upload sends it from the start.
						fileStream.CopyTo(ms);

						result.FileHash = channel.GetHash(ms.ToArray());

						fileStream.Position = 0;

						FtpResponse response;
						using (var ftp = OpenFtpConnection(out response))
						{
							try
							{
								fileName = fileName ?? Path.GetFileName(filePath);
								// The directory returned by the server is trimmed of slashes and
								// joined with forward slashes, so /D/ and a.xml give D/a.xml.
								string dir = ftp.CreateDirectory(Timeout, ftpDir).Trim('\\', '/');
								var ftpPath = Path.Combine(dir, fileName).Replace('\\', '/');
								result.FtpFilePath = ftpPath;
								// Errors from progress handlers are logged and recorded on the
								// channel instead of propagating, so a failing subscriber does not
								// abort the transfer.
								ftp.DataTransfered += (s, e) =>
								{
									try
									{
										var fpe = new FtpProgressEventArgs
										{
											FileName = fileName,
											FileSize = (int)fileStream.Length,
											TransferedSize = e.WholeTransfered
										};
										OnUploadProgress(fpe);
									}
									catch (Exception ex)
									{
										channel.LogTrace(ex.ToString());
										channel.SetError(ex.Wrap());
									}
								};
								ftp.PutFile(Timeout, ftpPath, fileStream);
							}
							finally
							{
								CloseFtpConnection(ftp);
							}
						}
						return null;
					}
				}
				catch (Exception ex)
				{
					return ex;
				}
			}, waiting.CancelToken);

			try
			{
				// Cancelling the token ends the wait with an OperationCanceledException before any
				// result is read.
				Task.WaitAll(new[] { task }, waiting.CancelToken);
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
		/// Logs in with the given credentials instead of the channel's and returns the file content
		/// together with its remote path.
		/// </summary>
		public FtpDownloadResult DownloadFile(string ftpDir, string fileName, string ftpLogin, string ftpPassword, ReliableToken reliable)
		{
			var result = new FtpDownloadResult();

			var waiting = new WaitingToken(reliable);
			var task = Task.Factory.StartNew(() =>
			{
				try
				{
					FtpResponse response;
					using (var ftp = OpenFtpConnection(ftpLogin, ftpPassword, out response))
					{
						try
						{
							ftpDir = ftpDir.Trim('\\', '/');
							fileName = fileName.Trim('\\', '/');
							var ftpFile = Path.Combine(ftpDir, fileName).Replace('\\', '/');
							result.FtpFileName = ftpFile;

							// The size reported in progress events comes from a directory listing
							// matched by exact name; it is 0 when no entry matches.
							var items = ftp.GetDirectoryList(Timeout, ftpDir.Replace('\\', '/'));
							var item = items.FirstOrDefault(fi => fi.Name.Equals(fileName));
							var fileSize = item == null ? 0 : item.Size;

							ftp.DataTransfered += (s, e) =>
							{
								try
								{
									var fpe = new FtpProgressEventArgs
									{
										FileName = ftpFile,
										FileSize = (int)fileSize,
										TransferedSize = e.WholeTransfered
									};
									OnDownloadProgress(fpe);
								}
								catch (Exception ex)
								{
									channel.LogTrace(ex.ToString());
									channel.SetError(ex.Wrap());
								}
							};
							result.FileContent = ftp.GetFile(Timeout, ftpFile);
						}
						finally
						{
							CloseFtpConnection(ftp);
						}
					}
					return null;
				}
				catch (Exception ex)
				{
					return ex;
				}
			}, waiting.CancelToken);

			try
			{
				Task.WaitAll(new[] { task }, waiting.CancelToken);
				// FTP protocol errors are wrapped again so the message carries the server's error
				// code and, when present, its raw response text; other errors are rethrown
				// unchanged.
				if (task.Result != null)
				{
					var ftpEx = task.Result as FtpErrorException;
					if (ftpEx != null)
					{
						var msg = string.Format("Код ошибки: {0}", ftpEx.Code);
						if (ftpEx.Response != null)
							msg = msg + Environment.NewLine + ftpEx.Response.RawString;
						throw new FtpException(msg, task.Result);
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


		private FtpClient OpenFtpConnection(out FtpResponse response)
		{
			return OpenFtpConnection(Login, Password, out response);
		}

		/// <summary>
		/// Sets passive mode and UTF-8, routes through the configured proxy as SOCKS5 with its
		/// host, port and any network credentials, then connects and logs in.
		/// </summary>
		private FtpClient OpenFtpConnection(string login, string password, out FtpResponse response)
		{
			FtpClient ftp = null;
			try
			{
				ftp = new FtpClient();
				ftp.PassiveMode = true;
				ftp.UsedEncoding = System.Text.Encoding.UTF8;

				var webProxy = WebProxy;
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
			catch (Exception e)
			{
				// A half-open client is disposed before the rethrow; timeouts and socket errors
				// become a ConnectionException that names the server URL.
				ftp?.Dispose();
				if (e is FtpTimeoutException || e is System.Net.Sockets.SocketException)
					throw new ConnectionException(string.Format("Ошибка подключения к Ftp серверу {0}.", Url), e);
				throw;
			}
		}

		/// <summary>
		/// Disconnect errors are swallowed so that cleanup in a finally block never replaces the
		/// outcome of the transfer.
		/// </summary>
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

		/// <summary>
		/// Only drops the service and channel references, so any member that reads settings
		/// afterwards throws.
		/// </summary>
		public void Dispose()
		{
			service = null;
			channel = null;
		}
	}
}
