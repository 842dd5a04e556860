/*
 * Service is the HTTP endpoint the transit tests send to. A background loop on an HttpListener
 * takes each request and keeps its path, headers and body. It answers with status 202, an X-Answer
 * header and the fixed Answer text, which the tests compare with what reaches the bus and the
 * client.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Transit.Tests
{
    /// <summary>A local service a transit channel forwards to: answers every request alike and keeps the last one.</summary>
    public sealed class Service : IDisposable
    {
        public const string Answer = "<Answer>ok</Answer>";
        readonly HttpListener listener = new HttpListener();

        public Service(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    Path = context.Request.Url.AbsolutePath;
                    Headers = context.Request.Headers;
                    using (var reader = new StreamReader(context.Request.InputStream)) Body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(Answer);
                    // Using 202 rather than the default 200 lets the tests see that the service's
                    // own status is passed back.
                    context.Response.StatusCode = 202;
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.Headers["X-Answer"] = "yes";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string Path { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public string Body { get; private set; }

        public void Dispose() => listener.Close();
    }
}
