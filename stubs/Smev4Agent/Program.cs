// Stand-in for the SMEV4 agent (a server these machines lack), on loopback:
// - on the RestSql port it stores each query it receives as <id>.json in its folder and answers
//   {"query_id": "<id>"};
// - on the API port it stores each JSON request as <id>.json and answers with what it stored.
//
//   mono Smev4Agent.exe <folder> [apiPort=8171] [restSqlPort=8192]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Smev4Agent
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "agent");
            Directory.CreateDirectory(folder);
            var api = Listen(args.Length > 1 ? int.Parse(args[1]) : 8171, folder, false);
            var restSql = Listen(args.Length > 2 ? int.Parse(args[2]) : 8192, folder, true);
            Console.WriteLine($"SMEV4 agent stand-in, storing in {folder}");
            Thread.Sleep(Timeout.Infinite);
        }

        static HttpListener Listen(int port, string folder, bool restSql)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"{(restSql ? "RestSql" : "API")} on 127.0.0.1:{port}");
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    var id = Guid.NewGuid().ToString();
                    var file = Path.Combine(folder, id + ".json");
                    File.WriteAllText(file, body);
                    var headers = new StringBuilder();
                    foreach (string name in context.Request.Headers) headers.Append($" {name}: {context.Request.Headers[name]};");
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} ->{file}{Environment.NewLine} headers:{headers}{Environment.NewLine} body: {body}");
                    var answer = Encoding.UTF8.GetBytes(restSql ? $"{{\"query_id\": \"{id}\"}}" : File.ReadAllText(file));
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = answer.Length;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
