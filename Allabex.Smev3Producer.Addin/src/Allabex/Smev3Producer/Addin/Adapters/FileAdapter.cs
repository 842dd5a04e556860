/*
 * Static helpers that read and write local files and keep a process-wide list of share
 * connections, which OpenShareConnection fills under a lock and CloseShareConnections disposes and
 * empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Allabex.RemoteMessaging.Adapters;

namespace Allabex.Smev3Producer.Addin.Adapters
{
    public class FileAdapter
    {
        /// <summary>
        /// Also serves as the lock object; entries leave it only through CloseShareConnections.
        /// </summary>
        private static List<NetworkConnection> networkConnections = new List<NetworkConnection>();

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public static Stream ReadFile(string filePath)
        {
            return File.OpenRead(filePath);
        }

        public static void SaveFile(string filePath, Stream fileStream)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // File.Create overwrites an existing file; copying starts at the source stream's
            // current position.
            using (FileStream file = File.Create(filePath))
            {
                fileStream.CopyTo(file);
            }
        }

        public static void SaveFile(string filePath, byte[] fileData)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            File.WriteAllBytes(filePath, fileData);
        }

        public static NetworkConnection OpenShareConnection(string path, NetworkCredential credentials)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));

            NetworkConnection result = null;
            lock (networkConnections)
            {
                // Paths match case-insensitively; the last match is the most recently added
                // connection.
                List<NetworkConnection> connections = networkConnections.Where(conn => conn.NetworkPath.Equals(path, StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (connections.Count > 0)
                {
                    NetworkConnection lastConnection = connections.Last();
                    // If that connection is under an hour old, nothing is opened and null is
                    // returned: opened 30 minutes ago gives null, while 90 minutes ago opens and
                    // lists a new one beside the old.
                    if (lastConnection.Created < DateTime.Now - TimeSpan.FromHours(1))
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
                // A failing Dispose is ignored so the remaining connections are still disposed and
                // the list is still cleared.
                networkConnections.ForEach(conn =>
                {
                    try
                    {
                        conn.Dispose();
                    }
                    catch { }
                });
                networkConnections.Clear();
            }
        }
    }
}
