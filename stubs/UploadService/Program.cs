// Stand-in for the upload service of primary documents, on 127.0.0.1:
//
//   mono UploadService.exe <folder> <port>
//
// POST <path>/UploadService.ashx/UploadFile?system=..&fileName=..&checksum=.. stores the body as
// <folder>/<id>/<fileName> and answers with the id; GET <path>/UploadService.ashx/DownloadFile?fileLink=<id>
// gives the stored file back. A checksum (MD5, hex) that does not match the body is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UploadService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: mono UploadService.exe <folder> <port>");
                return 2;
            }
            var folder = Directory.CreateDirectory(args[0]).FullName;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
            listener.Start();
            Console.WriteLine($"Upload service stand-in on {listener.Prefixes.First()}, folder {folder}");
            while (true)
            {
                var context = listener.GetContext();
                try { Serve(folder, context); }
                catch (Exception ex) { Answer(context, 500, Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        static void Serve(string folder, HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path.EndsWith("/UploadService.ashx/UploadFile"))
            {
                var name = Path.GetFileName(request.QueryString["fileName"] ?? "file");
                var data = new MemoryStream();
                request.InputStream.CopyTo(data);
                var checksum = request.QueryString["checksum"];
                using (var md5 = MD5.Create())
                    if (!string.IsNullOrEmpty(checksum) && !string.Equals(checksum, string.Concat(md5.ComputeHash(data.ToArray()).Select(b => b.ToString("x2"))), StringComparison.OrdinalIgnoreCase))
                    {
                        Answer(context, 400, Encoding.UTF8.GetBytes("Контрольная сумма не совпадает"));
                        return;
                    }
                var id = Guid.NewGuid().ToString("N");
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, id)).FullName, name), data.ToArray());
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.QueryString["system"]} {name} -> {id}");
                Answer(context, 200, Encoding.UTF8.GetBytes(id));
            }
            else if (request.HttpMethod == "GET" && path.EndsWith("/UploadService.ashx/DownloadFile"))
            {
                var dir = Path.Combine(folder, Path.GetFileName(request.QueryString["fileLink"] ?? ""));
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault() : null;
                if (file == null) Answer(context, 404, new byte[0]);
                else Answer(context, 200, File.ReadAllBytes(file));
            }
            else Answer(context, 404, new byte[0]);
        }

        static void Answer(HttpListenerContext context, int status, byte[] data)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
