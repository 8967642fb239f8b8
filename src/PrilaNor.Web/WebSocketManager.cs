/*
 * Runs one process-wide WebSocket server on every network interface and pushes each
 * WebSockMessage, serialized as JSON, to all sessions connected at path "/". GetInstance hands out
 * the single instance, and Start must run before Broadcast sends anything. A Broadcast before
 * Start or after Stop is dropped without error, and a send failure is logged rather than thrown. A
 * second Start does nothing, and Stop clears the server so a later Start builds a fresh one.
 */
using System;
using Newtonsoft.Json;
using PrilaNor.Helper;
using WebSocketSharp.Server;

namespace PrilaNor.Web
{
    public class WebSockMessage
    {
        public string Topic { get; set; }
        public object Payload { get; set; }
    }

    /// <summary>
    /// The WebSocket server on port 5081 that pushes messages to the front-end.
    /// </summary>
    public class WebSocketManager
    {
        public const int Port = 5081;

        private static readonly object _instanceLock = new object();
        private static WebSocketManager _instance;
        private readonly object _serverLock = new object();

        /// <summary>
        /// Ignore lets a payload whose objects point back at themselves serialize with the loop
        /// left out, where Json.NET would otherwise throw.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        private readonly LoggerService Logger = new LoggerService("WebSocketManager", 1000, 30000);
        private WebSocketServer _server;

        private WebSocketManager() { }

        public static WebSocketManager GetInstance()
        {
            lock (_instanceLock)
            {
                // The lock means two threads making the first call at once still get one shared
                // instance.
                return _instance ??= new WebSocketManager();
            }
        }

        internal void Start()
        {
            lock (_serverLock)
            {
                if (_server != null) return;
                _server = new WebSocketServer(System.Net.IPAddress.Any, Port);
                _server.AddWebSocketService<Client>("/");
                _server.Start();
            }
        }

        internal void Stop()
        {
            lock (_serverLock)
            {
                _server?.Stop();
                _server = null;
            }
        }

        /// <summary>A connected front-end; it only listens.</summary>
        private class Client : WebSocketBehavior { }

        /// <summary>Sends the message as JSON to every connected client.</summary>
        public void Broadcast(WebSockMessage message)
        {
            // The field is copied once so that the null check and the send use the same server,
            // even if Stop clears the field in between.
            var server = _server;
            if (server == null) return;
            try
            {
                server.WebSocketServices["/"].Sessions.Broadcast(JsonConvert.SerializeObject(message, JsonSettings));
            }
            catch (Exception ex)
            {
                Logger.LogError($"Broadcast of {message.Topic} failed", ex);
            }
        }
    }
}
