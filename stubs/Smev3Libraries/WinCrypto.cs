// Stand-in for the maker's crypto library (Allabex.WinCrypto): detached PKCS#7 signatures and
// hashes of data with a certificate (SignedCms, SHA-256), per-thread signer objects, and the client
// of the remote crypto service, which here signs in process with the certificate its serial number
// names in the LocalMachine/My store.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using Allabex.Core.Smev;
using Allabex.Core.Smev.Utils;

namespace Allabex.WinCrypto
{
    public class WinCryptoArgs
    {
        public X509Certificate2 Certificate { get; set; }
        public StoreLocation StoreLocation { get; set; }
        public DateTime? SigDate { get; set; }
        public byte[] MessageDigest { get; set; }
    }

    public class WinCryptoSigner { }

    public class WinCryptoSignerData : WinCryptoSigner
    {
        public WinCryptoSignerData(WinCryptoArgs args) { Args = args; }

        public object SyncRoot { get; } = new object();
        public WinCryptoArgs Args { get; }

        /// <summary>Writes the detached PKCS#7 signature (DER) of the input.</summary>
        public void Sign(Stream input, Stream output)
        {
            var data = new MemoryStream();
            input.CopyTo(data);
            var cms = new SignedCms(new ContentInfo(data.ToArray()), true);
            var signer = new CmsSigner(Args.Certificate) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
            if (Args.SigDate != null) signer.SignedAttributes.Add(new Pkcs9SigningTime(Args.SigDate.Value));
            cms.ComputeSignature(signer);
            var signature = cms.Encode();
            output.Write(signature, 0, signature.Length);
        }

        /// <summary>Writes the SHA-256 hash of the input as base64 text.</summary>
        public void Hash(Stream input, Stream output)
        {
            using (var sha = SHA256.Create())
            {
                var text = Encoding.UTF8.GetBytes(Convert.ToBase64String(sha.ComputeHash(input)));
                output.Write(text, 0, text.Length);
            }
        }
    }

    /// <summary>Objects kept per thread and key.</summary>
    public static class ThreadedObject<TObj, TKey>
    {
        static readonly ConcurrentDictionary<Tuple<int, TKey>, object> objects = new ConcurrentDictionary<Tuple<int, TKey>, object>();

        static Tuple<int, TKey> Key(int threadId, TKey key) => Tuple.Create(threadId, key);

        public static bool TryGetObject(out TObj value, TKey key)
        {
            var found = objects.TryGetValue(Key(Thread.CurrentThread.ManagedThreadId, key), out var o) && o is TObj;
            value = found ? (TObj)o : default(TObj);
            return found;
        }

        public static TObj GetOrAddObject(TObj value, TKey key) => (TObj)objects.GetOrAdd(Key(Thread.CurrentThread.ManagedThreadId, key), value);

        public static void FreeObjectIfNeed(int threadId, TKey key)
        {
            if (objects.TryRemove(Key(threadId, key), out var o)) (o as IDisposable)?.Dispose();
        }
    }

    /// <summary>Client of the crypto service; the stand-in signs in process.</summary>
    public class WcfCryptoServiceClient
    {
        public WcfCryptoServiceClient(string url) { Url = url; }

        public string Url { get; }
        public CommunicationState State { get; private set; } = CommunicationState.Created;

        /// <summary>
        /// Open and Close only set State here and contact nothing at Url, whereas a WCF client
        /// opens and closes a channel to its endpoint.
        /// </summary>
        public void Open() => State = CommunicationState.Opened;
        public void Close() => State = CommunicationState.Closed;

        public string SignSmevMessage(string certNumber, string xml, bool includeCertificate, string library, string label)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            SoapHeaderUtils.SignXmlSoapSmev3(doc, new SmevCertificate { Certificate = Find(certNumber) }, includeCertificate, "");
            return doc.OuterXml;
        }

        public byte[] SignMessage(string certNumber, byte[] data, bool a, bool b, bool c, bool isAttachHash)
        {
            var signer = new WinCryptoSignerData(new WinCryptoArgs { Certificate = Find(certNumber), SigDate = DateTime.Now });
            using (var output = new MemoryStream())
            {
                signer.Sign(new MemoryStream(data), output);
                return Encoding.UTF8.GetBytes(Convert.ToBase64String(output.ToArray()));
            }
        }

        public byte[] GetHash(string certNumber, byte[] data, bool a)
        {
            using (var output = new MemoryStream())
            {
                new WinCryptoSignerData(new WinCryptoArgs()).Hash(new MemoryStream(data), output);
                return output.ToArray();
            }
        }

        static X509Certificate2 Find(string certNumbers)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                return certNumbers.Split(';').Select(n => store.Certificates.Find(X509FindType.FindBySerialNumber, n, false))
                    .FirstOrDefault(c => c.Count > 0)?[0] ?? throw new InvalidOperationException($"Сертификат {certNumbers} не найден");
            }
            finally { store.Close(); }
        }
    }
}
