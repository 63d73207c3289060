// Stand-in of the remote service that commands the terminal over a websocket, not the real service:
// it accepts the plug-in's connection when the key fits, sends JSON-RPC requests to it, and prints
// and keeps the replies and the plug-in's own requests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace StandIns
{
    public class RemoteServer : IDisposable
    {
        private readonly WebSocketServer _server;

        public RemoteServer(int port, string key)
        {
            Key = key;
            _server = new WebSocketServer(IPAddress.Loopback, port, false);
            _server.AddWebSocketService<Session>("/", session => session.Server = this);
            _server.Start();
        }

        public string Key { get; }

        public string Url => $"ws://127.0.0.1:{_server.Port}/";

        /// <summary>Every message that the plug-in sent: replies and its own requests.</summary>
        public List<JObject> Received { get; } = new List<JObject>();

        public int Connections => _server.WebSocketServices["/"].Sessions.Count;

        /// <summary>Sends a JSON-RPC request to every connected terminal.</summary>
        public void Send(string request) => _server.WebSocketServices["/"].Sessions.Broadcast(request);

        /// <summary>Sends a JSON-RPC request and waits for the reply with its id.</summary>
        public JObject Call(string method, object parameters, int timeoutMs = 20000)
        {
            var id = Guid.NewGuid().ToString();
            Send(JsonConvert.SerializeObject(new { jsonrpc = "2.0", method, @params = parameters, id }));
            return WaitFor(m => (string)m["id"] == id && m["method"] == null, timeoutMs);
        }

        public JObject WaitFor(Func<JObject, bool> match, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                lock (Received)
                {
                    var message = Received.FirstOrDefault(match);
                    if (message != null) return message;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public void Dispose() => _server.Stop();

        private class Session : WebSocketBehavior
        {
            public RemoteServer Server;

            protected override void OnOpen()
            {
                if (Context.QueryString["key"] != Server.Key)
                {
                    Console.WriteLine("RemoteServer: connection with a wrong key refused");
                    Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "wrong key");
                }
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                var text = Encoding.UTF8.GetString(e.RawData);
                Console.WriteLine($"RemoteServer received: {text}");
                lock (Server.Received) Server.Received.Add(JObject.Parse(text));
            }
        }
    }
}
