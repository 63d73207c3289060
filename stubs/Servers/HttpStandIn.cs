// Part of the stand-ins of the outside servers: a small HTTP server on 127.0.0.1 that hands each
// request to the server's own handler.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected HttpStandIn(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>Answers one request: the status code and the body.</summary>
        protected abstract (int status, string body) Handle(string method, Uri url, string authorization, string body);

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                (int status, string body) reply;
                try { reply = Handle(context.Request.HttpMethod, context.Request.Url, context.Request.Headers["Authorization"], body); }
                catch (Exception ex) { reply = (500, ex.Message); }
                Console.WriteLine($"{GetType().Name}: {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {reply.status}");
                var bytes = Encoding.UTF8.GetBytes(reply.body ?? "");
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                // A client that gave up waiting has closed its end; the next request is served all the same.
                try
                {
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
