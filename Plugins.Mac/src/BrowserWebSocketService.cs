/*
 * Runs a WebSocket server on the loopback address that parses each incoming text message as JSON
 * into a BrowserMessage and stores it under its process name, replacing any earlier entry.
 * GetLastMessage reads that store, and the server must be started before any message arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Logging;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Mac
{
    /// <summary>
    /// Takes the browsers' page messages on ws://127.0.0.1:Port/ and keeps the last message of
    /// each browser process.
    /// </summary>
    public class BrowserWebSocketService
    {
        public const int Port = 8037;

        /// <summary>
        /// Keys ignore case, so "Chrome" and "chrome" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, BrowserMessage> _lastMessages = new ConcurrentDictionary<string, BrowserMessage>(StringComparer.OrdinalIgnoreCase);
        private WebSocketServer _server;

        public void Start()
        {
            _server = new WebSocketServer(IPAddress.Loopback, Port);
            // The initializer gives each behavior instance the server creates a link back to this
            // service and its dictionary.
            _server.AddWebSocketService<BrowserBehavior>("/", b => b.Service = this);
            _server.Start();
        }

        public void Stop()
        {
            _server?.Stop();
            _server = null;
        }

        /// <summary>
        /// Null when the process has sent no message.
        /// </summary>
        public BrowserMessage GetLastMessage(string processName)
        {
            // A null name returns null without a lookup, because the dictionary throws on null
            // keys.
            return processName != null && _lastMessages.TryGetValue(processName, out var message) ? message : null;
        }

        private class BrowserBehavior : WebSocketBehavior
        {
            public BrowserWebSocketService Service { get; set; }

            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
                    // A JSON "null" body or a message without a process name is dropped.
                    if (message?.ProcessName != null)
                    {
                        Service._lastMessages[message.ProcessName] = message;
                    }
                }
                catch (JsonException ex)
                {
                    // Malformed JSON is logged and ignored, leaving the stored messages unchanged.
                    ApplicationLog.WriteError(ex);
                }
            }
        }
    }
}
