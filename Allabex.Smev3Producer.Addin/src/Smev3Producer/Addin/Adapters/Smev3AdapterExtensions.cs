using System;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Lib;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Specialized;

namespace Smev3Producer.Addin.Adapters
{
	/// <summary>
	/// Расширения для адаптера SMEV
	/// </summary>
	public static class Smev3AdapterExtensions
	{
		/// <summary>
		/// Ждать поднятия связи
		/// </summary>
		/// <param name="adapter">Адаптер, который не связь не выходит</param>
		/// <param name="reliable">Настройки ожидания</param>
		public static void WaitConnection( this Smev3Adapter adapter, ReliableToken reliable )
		{
			// The WaitingToken built from the reliable settings provides both the overall timeout
			// and the cancellation token used below.
			using( var waiting = new WaitingToken( reliable ) )
			{
				// Connection attempts run once a second until one succeeds or the token is
				// cancelled. The last failure is returned, not thrown, so it can be rethrown on
				// the caller's thread. The task is disposed only once it has finished: after a
				// timeout or cancellation it may still be running, and disposing it would throw.
				var task = Task.Factory.StartNew<Exception>( () =>
				{
					Exception error = null;

					while( !waiting.CancelToken.IsCancellationRequested && !adapter.TryConnect( out error ) )
						Thread.Sleep( 1000 );

					return error;
				}, waiting.CancelToken );
				try
				{
					// If cancellation arrives while waiting, Wait throws
					// OperationCanceledException instead of returning false.
					var timedOut = !task.Wait( (int) waiting.Timeout.TotalMilliseconds, waiting.CancelToken );

					if( timedOut )
						throw new TimeoutException( string.Format( "Не удалось установить подключение за требуемое время {0}.", waiting.Timeout ) );

					// A non-null result means the loop stopped on cancellation before a connection
					// succeeded, so the last connection error is rethrown.
					if( task.Result != null )
						throw task.Result;
				}
				finally
				{
					if( task.IsCompleted ) task.Dispose();
				}
			}
		}

		/// <summary>
		/// Проверить соединение
		/// </summary>
		/// <param name="adapter">Адаптер, который не связь не выходит</param>
		/// <param name="error">Ошибка при установки соединения</param>
		/// <returns>Установлено или нет соединение</returns>
		public static bool TryConnect( this Smev3Adapter adapter, out Exception error )
		{
			// error is null after a success and holds the exception from TestConnect after a
			// failure. No exception escapes this method.
			error = null;

			try
			{
				adapter.TestConnect();
				return true;
			}
			catch( Exception err )
			{
				error = err;
				return false;
			}
		}

        public static string SendMessage(this Smev3Adapter adapter, string soapXml, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            return SendMessage(adapter, soapXml, null, reliable, out responseHeaders);
        }

        /// <summary>
        /// Only a ConnectionException found in the error chain triggers the retry, and only while
        /// reliable delivery is enabled and not cancelled. Other errors are rethrown unchanged.
        /// After the link comes back the call recurses, so repeated connection drops repeat the
        /// wait until cancellation or the WaitConnection timeout ends it.
        /// </summary>
        public static string SendMessage(this Smev3Adapter adapter, string soapXml, NameValueCollection requestHeaders, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            try
            {
                return adapter.SendMessage(soapXml, requestHeaders, out responseHeaders);
            }
            catch (Exception err)
            {
                if (reliable.Enabled && !reliable.IsCancellationRequested)
                {
                    var conErr = err.Find<ConnectionException>();

                    if (conErr != null)
                    {
                        // Throws TimeoutException if the link does not return within the reliable
                        // timeout, and that exception replaces the original error.
                        adapter.WaitConnection(reliable);

                        return adapter.SendMessage(soapXml, requestHeaders, reliable, out responseHeaders);
                    }
                }
                
				// A bare throw keeps the original stack trace.
				throw;
            }
        }

		/// <summary>
		/// Отправить сообщение (MTOM)
		/// </summary>
		/// <param name="adapter">Адаптер SMEV</param>
		/// <param name="soapData">Сообщение, что будет отправлено</param>
		/// <param name="reliable">Настройки доставки</param>
		/// <returns>Ответ</returns>
        public static byte[] SendBinMessage(this Smev3Adapter adapter, byte[] soapData, ReliableToken reliable, out NameValueCollection responseHeaders)
	    {
	        return SendBinMessage(adapter, soapData, null, reliable, out responseHeaders);
	    }

		/// <summary>
		/// Отправить сообщение (MTOM)
		/// </summary>
		/// <param name="adapter">Адаптер SMEV</param>
		/// <param name="soapData">Сообщение, что будет отправлено</param>
		/// <param name="reliable">Настройки доставки</param>
		/// <returns>Ответ</returns>
        public static byte[] SendBinMessage(this Smev3Adapter adapter, byte[] soapData, NameValueCollection requestHeaders, ReliableToken reliable, out NameValueCollection responseHeaders)
        {
            try
            {
                return adapter.SendBinMessage(soapData, requestHeaders, out responseHeaders);
            }
            catch (Exception err)
            {
                if (reliable.Enabled && !reliable.IsCancellationRequested)
                {
                    var conErr = err.Find<ConnectionException>();

                    if (conErr != null)
                    {
                        adapter.WaitConnection(reliable);

                        return adapter.SendBinMessage(soapData, requestHeaders, reliable, out responseHeaders);
                    }
                }

                throw;
            }
        }

		/// <summary>
		/// Отправить запрос
		/// </summary>
		/// <param name="adapter">Адаптер SMEV</param>
		/// <param name="soapXml">Запрос, что будет отправлен</param>
		/// <param name="reliable">Настройки доставки</param>
		/// <returns>Ответ</returns>
		public static string SendRequest( this Smev3Adapter adapter, string soapXml, ReliableToken reliable, out NameValueCollection responseHeaders )
		{
			// Same retry pattern as SendMessage: wait for the connection, then recurse through
			// this overload so the next failure is handled the same way.
			try
			{
                return adapter.SendRequest(soapXml, out responseHeaders);
			}
			catch( Exception err )
			{
				if( reliable.Enabled && !reliable.IsCancellationRequested )
				{
					var conErr = err.Find<ConnectionException>();

					if( conErr != null )
					{
                        adapter.WaitConnection(reliable);

                        return adapter.SendRequest(soapXml, reliable, out responseHeaders);
					}
				}

				throw;
			}
		}

		/// <summary>
		/// Получить ответ
		/// </summary>
		/// <param name="adapter">Адаптер SMEV</param>
		/// <param name="soapXml">Ответ, что будет получен</param>
		/// <param name="reliable">Настройки доставки</param>
		/// <returns>Ответ</returns>
		public static string GetResponse( this Smev3Adapter adapter, string soapXml, ReliableToken reliable, out NameValueCollection responseHeaders )
		{
			try
			{
                return adapter.GetResponse(soapXml, out responseHeaders);
			}
			catch( Exception err )
			{
				if( reliable.Enabled && !reliable.IsCancellationRequested )
				{
					var conErr = err.Find<ConnectionException>();

					if( conErr != null )
					{
                        adapter.WaitConnection(reliable);

                        return adapter.GetResponse(soapXml, reliable, out responseHeaders);
					}
				}

				throw;
			}
		}

		/// <summary>
		/// Отправить подтверждение
		/// </summary>
		/// <param name="adapter">Адаптер SMEV</param>
		/// <param name="soapXml">Подтверждение, что будет отправлено</param>
		/// <param name="reliable">Настройки доставки</param>
		/// <returns>Ответ</returns>
		public static string Ack( this Smev3Adapter adapter, string soapXml, ReliableToken reliable, out NameValueCollection responseHeaders )
		{
			try
			{
                return adapter.Ack(soapXml, out responseHeaders);
			}
			catch( Exception err )
			{
				if( reliable.Enabled && !reliable.IsCancellationRequested )
				{
					var conErr = err.Find<ConnectionException>();

					if( conErr != null )
					{
                        adapter.WaitConnection(reliable);

                        return adapter.Ack(soapXml, reliable, out responseHeaders);
					}
				}

				throw;
			}
		}
	}
}
