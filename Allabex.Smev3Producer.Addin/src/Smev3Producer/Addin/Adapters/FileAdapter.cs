/*
 * Static file helpers that open a file for reading, or write a stream or byte array to a path
 * after creating any missing directory. A process-wide list of share connections, locked on the
 * list itself, lets OpenShareConnection open a connection for a path at most once an hour.
 * CloseShareConnections disposes every connection in the list and then empties it.
 */
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace Smev3Producer.Addin.Adapters
{
    public class FileAdapter
    {
        /// <summary>
        /// Прочитать файл.
        /// </summary>
        /// <param name="filePath">Адрес файла.</param>
        /// <returns>Файловый поток.</returns>
        public static FileStream ReadFile(string filePath)
        {
            return File.OpenRead(filePath);
        }

        /// <summary>
        /// Сбросить поток в файл.
        /// </summary>
        /// <param name="filePath">Адрес файла.</param>
        /// <param name="fileStream">Поток.</param>
        public static void SaveFile(string filePath, Stream fileStream)
        {
            var dirPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            // File.Create truncates an existing file. Copying starts at the source stream's
            // current position, and the source stream is not closed here.
            using (var fileStreamTo = File.Create(filePath))
                fileStream.CopyTo(fileStreamTo);
        }

        /// <summary>
        /// Сбросить байтовый массив в файл.
        /// </summary>
        /// <param name="filePath">Адрес файла.</param>
        /// <param name="fileData">Данные.</param>
        public static void SaveFile(string filePath, byte[] fileData)
        {
            var dirPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            File.WriteAllBytes(filePath, fileData);
        }

        /// <summary>
        /// Shared by all callers. It can hold several connections for one path, oldest first,
        /// because entries are only appended and are removed only by CloseShareConnections.
        /// </summary>
        static List<NetworkConnection> networkConnections = new List<NetworkConnection>();

        public static NetworkConnection OpenShareConnection(string path, NetworkCredential credentials)
        {
            if (credentials == null)
                throw new ArgumentNullException("credentials");

            NetworkConnection result = null;

            lock (networkConnections)
            {
                var exists = networkConnections.Where(conn => conn.NetworkPath.Equals(path, StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (exists.Count > 0)
                {
                    var item = exists.Last();
                    // Only the newest entry's age counts. If it was created at 10:00 and the call
                    // comes at 11:30, a new connection is opened and appended. If the call comes
                    // at 10:30, nothing is opened and null is returned.
                    if (item.Created < DateTime.Now - TimeSpan.FromHours(1))
                    {
                        result = NetworkConnection.Open(path, credentials);
                        networkConnections.Add(result);
                    }
                }
                else
                {
                    result = NetworkConnection.Open(path, credentials);
                    networkConnections.Add(result);
                }
            }

            return result;
        }

        public static void CloseShareConnections()
        {
            lock (networkConnections)
            {
                networkConnections.ForEach(conn =>
                {
                    // Dispose errors are swallowed so the remaining connections are still disposed
                    // and Clear still runs.
                    try { conn.Dispose(); }
                    catch { }
                });
                networkConnections.Clear();
            }
        }
    }
}
