// Stand-in for the web services a transit channel forwards to (servers these machines lack), on
// loopback: stores each request it receives (request line, headers, body) as <n>.txt in its folder
// and answers it with the body it got, in the content type it got (text/xml for none).
//
//   mono EchoService.exe <folder> [port=8910]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace EchoService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "echo");
            var port = args.Length > 1 ? int.Parse(args[1]) : 8910;
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Echo service on 127.0.0.1:{port}, storing in {folder}");
            for (var n = 1; ; n++)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) body = reader.ReadToEnd();
                var text = new StringBuilder($"{request.HttpMethod} {request.Url.PathAndQuery}").AppendLine();
                foreach (string name in request.Headers) text.AppendLine($"{name}: {request.Headers[name]}");
                text.AppendLine().Append(body);
                File.WriteAllText(Path.Combine(folder, n + ".txt"), text.ToString());
                Console.WriteLine(text);
                var answer = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = request.ContentType ?? "text/xml; charset=utf-8";
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
