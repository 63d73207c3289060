/*
 * Keeps one websocket connection to a server whose URL and key come from app settings, and passes
 * incoming JSON-RPC requests to JsonRpcProcessor before sending its responses back. GetInstance
 * lazily creates a shared client whose constructor connects, attaches the message and error
 * handlers, and starts two timers. One timer sends a "Ping" request every period. The other checks
 * whether the socket is alive and reconnects, rescheduling itself at half the period while the
 * connection stays down. Disconnect disposes both timers, closes the socket and clears the shared
 * instance, so the next GetInstance builds a fresh client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AustinHarris.JsonRpc;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using WebSocketSharp;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;

namespace LormeDor.Plugins.Front.JoinLeader
{
    /// <summary>
    /// Class defines websocket client.
    /// Add layer of abstraction.
    /// Reconnection via timer and keep connection with the server.
    /// </summary>
    class WebSocketClient
    {
        /// <summary>
        /// Shared instance: GetInstance sets it and Disconnect clears it.
        /// </summary>
        private static WebSocketClient _instance = null;

        private WebSocketSharp.WebSocket _ws;

        public bool IsConnected { get; set; }
        private Timer _checkConnection;
        private Timer _pingConnectionWS;
        /// <summary>
        /// Becomes true when a check finds the socket alive and false once a loss is logged, so the
        /// "lost" message appears once per outage rather than on every failed retry.
        /// </summary>
        private bool _changeConnectStatus = false;

        private String _url = AppSettings.Default.Url;
        private String _key = AppSettings.Default.Key;

        /// <summary>
        /// Period in milliseconds for both timers; for example, a setting of 30 gives 30000 ms, and
        /// checks after a failed connect run every 15000 ms.
        /// </summary>
        private Int32 _timerCallBackTimeOut = AppSettings.Default.TimeWebSoketSecond * 1000;

        public object sendedRequest { get; set; }

        public WebSocketClient()
        {
            // The key is appended to the configured URL as a query parameter.
            _ws = new WebSocketSharp.WebSocket($"{_url}?key={_key}");
            // Connecting happens in the constructor, so GetInstance hands out a client that is
            // already connected or retrying through its timer.
            startWs();
            PluginContext.Log.Info($"WebSocketClient instance constructed");
        }

        /// <summary>
        /// Singleton.
        /// </summary>
        /// <returns></returns>
        public static WebSocketClient GetInstance()
        {
            // The first call creates the client, and later calls return the same object until
            // Disconnect sets the field back to null.
            if (_instance == null)
            {
                _instance = new WebSocketClient();
            }

            return _instance;
        }

        /// <summary>
        /// Start websocket connections.
        /// Add one time event handlers.
        /// Start connection checker timer.
        /// </summary>
        public void startWs()
        {
            try
            {
                _ws.Connect();
                _ws.OnMessage += OnMessageHandler;

                _ws.OnError += OnErrorHandler;

                // The check timer first fires 5000 ms after start and then once per period, while
                // the ping timer waits a full period before its first ping.
                _checkConnection = new Timer(ConnectionCheck, null, 5000, _timerCallBackTimeOut);
                _pingConnectionWS = new Timer(BackgroundPingConnection, null, _timerCallBackTimeOut, _timerCallBackTimeOut);

                //Just debug info
                if (_ws.IsAlive)
                {
                    PluginContext.Log.Info("Connection successed");
                }
                else
                {
                    PluginContext.Log.Warn($"Couldn't connect to socket {_url}");
                    // If the first connect failed, the check timer is moved to half the period so
                    // reconnect attempts come sooner.
                    _checkConnection.Change(_timerCallBackTimeOut / 2, _timerCallBackTimeOut / 2);
                }
            }
            catch (Exception e)
            {
                // If Connect throws, the handlers and timers after it are never set up, and the
                // failure is only logged.
                PluginContext.Log.Error(string.Format("Error in WebSocket logic {0}", e));
            }
        }


        private void BackgroundPingConnection(object obj)
        {
            Dictionary<string, string> pingBody = new Dictionary<string, string>
            {
                { "message", "testConnection" }
            };
            // The dictionary becomes the params of a "Ping" call, and its ResultRequest text is
            // what SendAndLog puts on the socket.
            RpcRequestConstructor<Dictionary<string, string>> pingRequest = new RpcRequestConstructor<Dictionary<string, string>>("Ping", pingBody);
            SendAndLog("Ping", pingRequest.ResultRequest);
        }

        public void OnErrorHandler(object sender, ErrorEventArgs e)
        {
            PluginContext.Log.Error("WebSocket Error " + e.Message);
            PluginContext.Log.Error($"{e}");
        }

        /// <summary>
        /// Handler for WS messages.
        /// Deserialize service messages according RPC 2.0
        /// Do not log server time and connection checking messages.
        /// </summary>
        /// <param name="sender">Not used in the method</param>
        /// <param name="e"><i>e.Data</i> is the incoming message</param>
        public void OnMessageHandler(object sender, MessageEventArgs e)
        {
            try
            {
                // A new Guid is passed to Process for every incoming message.
                Guid g = Guid.NewGuid();
                // Only text containing "method" goes to the RPC processor; any other message is
                // logged and gets no reply.
                if (e.Data.Contains("method"))
                {   
                    // Messages about server time and connection tests are handled but not logged.
                    if (!e.Data.Contains("GetCurrentTime") && !e.Data.Contains("testConnection"))
                        PluginContext.Log.Info("\n ************************************** \n JoinLeader=>IIKO : \n ************************************** \n " + e.Data + "\n ************************************** \n ");

                    

                    // Reading Result blocks the websocket's message callback until processing
                    // finishes.
                    var resultProcess = JsonRpcProcessor.Process(e.Data, g).Result;
                    // When the processor's output contains this text, no reply is sent and nothing
                    // is logged.
                    if (!resultProcess.Contains("EntityAlreadyInUseException catched"))
                    {
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(resultProcess);
                        // The reply is sent as binary UTF-8 bytes, and only while the socket is
                        // open; otherwise it is dropped.
                        if (_ws.ReadyState == WebSocketState.Open)
                            _ws.Send(buffer);
                        if (!e.Data.Contains("GetCurrentTime") && !e.Data.Contains("testConnection"))
                            PluginContext.Log.Info("\n ************************************** \n IIKO=>JoinLeader : \n ************************************** \n " + resultProcess + "\n ************************************** \n ");
                    }
                }
                else
                {
                    PluginContext.Log.Info("\n ************************************** \n JoinLeader=>IIKO : \n ************************************** \n " + e.Data + "\n ************************************** \n ");
                }
            }
            catch (Exception ex)
            {
                // Processing failures are logged at Info level and the message gets no reply.
                PluginContext.Log.Info(String.Format("OnMessageHandler:::::::{0}", ex));
            }


        }
        /// <summary>
        /// Send request with message logging.
        /// Log every message to the front.
        /// </summary>
        /// <param name="methodName">Method name for the log</param>
        /// <param name="requestBody">JSON body string raw</param>
        public void SendAndLog(string methodName, string requestBody)
        {
            try
            {
                PluginContext.Log.Info($"\n ************************************** \n IIKO=>JoinLeader {methodName}: \n {requestBody} \n ************************************** \n ");
                // Sends the text frame; any exception is caught below and only its message is
                // logged.
                _ws.Send(requestBody);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }


        /// <summary>
        /// Based on a timer.
        /// Check is connection alive.
        /// if false - try to reconnect.
        /// </summary>
        /// <param name="obj">object</param>
        private void ConnectionCheck(object obj)
        {
            try
            {
                if (_ws.IsAlive)
                {
                    // While alive, the check keeps the full period, which undoes the half-period
                    // schedule set after a failure.
                    _checkConnection.Change(_timerCallBackTimeOut, _timerCallBackTimeOut);
                    _changeConnectStatus = true;
                }
                else
                {
                    if (_changeConnectStatus == true)
                    {
                        PluginContext.Log.Info($"Connection to websocket  {_url}  lost =(");
                        PluginContext.Log.Info($"Trying to connect...");

                        _changeConnectStatus = false; 
                    }

                    // Reconnection reuses the same WebSocket object, so the handlers attached in
                    // startWs stay in place.
                    _ws.Connect();
                    if (_ws.IsAlive)
                    {
                        PluginContext.Log.Info($"Connection restored!");
                        _checkConnection.Change(_timerCallBackTimeOut, _timerCallBackTimeOut);
                    }
                    else
                        _checkConnection.Change(_timerCallBackTimeOut / 2, _timerCallBackTimeOut / 2);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(string.Format("Error in connection recovery {0}", e));
            }
        }

        /// <summary>
        /// Stop the timers, close current websocket connection and return null object.
        /// The singleton is cleared, so the next GetInstance creates and connects a new client.
        /// </summary>
        /// <returns>null</returns>
        public WebSocketClient Disconnect()
        {
            // The null-conditionals cover the case where startWs threw before the timers were
            // created.
            _checkConnection?.Dispose();
            _pingConnectionWS?.Dispose();
            _ws.Close();

            _instance = null;
            // Always returns null, so a caller can clear its own reference with client =
            // client.Disconnect().
            return null;
        }
    }
}
