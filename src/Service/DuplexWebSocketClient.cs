/*
 * The client side of a duplex web socket link: one connection to a server endpoint, over which the
 * handler's requests, events and responses travel as text frames, in both directions. With auto
 * reconnect, a connection that closes without Disconnect is opened again, once a second, until it
 * succeeds or Disconnect is called.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Threading;

    using WebSocketSharp;

    /// <summary>
    /// Base of the handlers on the client side, the counterpart of
    /// DuplexWebSocketServerMessageHandler: its public request and event methods answer the server.
    /// </summary>
    public abstract class DuplexWebSocketClientMessageHandler : DuplexWebSocketMessageHandler
    {
    }

    public class DuplexWebSocketClient : DuplexWebSocketBase
    {
        /// <summary>
        /// The web socket library runs the server's OnOpen and then hands a message that came in
        /// meanwhile to a delegate BeginInvoke, which this runtime does not support, and the
        /// session dies. Connect therefore gives the server this long before the first message.
        /// </summary>
        private const Int32 ServerOpenDelay = 100;

        private readonly Object _lock = new Object();

        private readonly Boolean _autoReconnect;

        private volatile WebSocket _webSocket;

        private volatile Boolean _disconnecting;

        public DuplexWebSocketClient(DuplexWebSocketClientMessageHandler messageHandler, Boolean autoReconnect)
            : base(messageHandler)
        {
            this._autoReconnect = autoReconnect;
        }

        /// <summary>Raised on a pool thread after the connection opens or closes.</summary>
        public event EventHandler<EventArgs> ConnectionStateChanged;

        public String EndpointUrl { get; private set; }

        public override Boolean IsConnected => this._webSocket?.ReadyState == WebSocketState.Open;

        /// <summary>Connects to a URL like ws://127.0.0.1:port/path; false when the server cannot be reached.</summary>
        public Boolean Connect(String url)
        {
            lock (this._lock)
            {
                this.CloseWebSocket();
                this._disconnecting = false;
                this.EndpointUrl = url;
                if (!this.Open())
                {
                    return false;
                }
            }

            Thread.Sleep(ServerOpenDelay);
            this.ConnectionStateChanged.BeginInvoke(this, EventArgs.Empty);
            return true;
        }

        public void Disconnect()
        {
            lock (this._lock)
            {
                this._disconnecting = true;
                if (this.CloseWebSocket())
                {
                    this.ConnectionStateChanged.BeginInvoke(this, EventArgs.Empty);
                }
            }
        }

        protected override Boolean Send(String clientId, String text)
        {
            // A client has one peer, so the client id is not needed.
            var webSocket = this._webSocket;
            if (webSocket?.ReadyState != WebSocketState.Open)
            {
                return false;
            }

            webSocket.Send(text);
            return true;
        }

        protected override Boolean Ping() => this._webSocket?.Ping() ?? false;

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Disconnect();
            }

            base.Dispose(disposing);
        }

        private Boolean Open()
        {
            var webSocket = new WebSocket(this.EndpointUrl);
            webSocket.Log.EnableTraces();
            webSocket.OnMessage += (sender, e) =>
            {
                if (e.IsText)
                {
                    this.Receive(null, e.Data);
                }
            };
            webSocket.OnClose += (sender, e) => this.OnClose(webSocket);

            webSocket.Connect();
            if (webSocket.ReadyState != WebSocketState.Open)
            {
                Tracer.Warning($"DuplexWebSocketClient: cannot connect to '{this.EndpointUrl}'");
                return false;
            }

            this._webSocket = webSocket;
            this.Start();
            Tracer.Trace($"DuplexWebSocketClient: connected to '{this.EndpointUrl}'");
            return true;
        }

        /// <summary>True when there was a connection to close.</summary>
        private Boolean CloseWebSocket()
        {
            var webSocket = this._webSocket;
            if (webSocket == null)
            {
                return false;
            }

            // Cleared first, so that OnClose sees a closing it asked for.
            this._webSocket = null;
            this.Stop();
            webSocket.Close();
            Tracer.Trace($"DuplexWebSocketClient: disconnected from '{this.EndpointUrl}'");
            return true;
        }

        private void OnClose(WebSocket webSocket)
        {
            if (webSocket != this._webSocket)
            {
                return;
            }

            Tracer.Warning($"DuplexWebSocketClient: the connection to '{this.EndpointUrl}' closed");
            this._webSocket = null;
            this.Stop();
            this.ConnectionStateChanged.BeginInvoke(this, EventArgs.Empty);

            if (this._autoReconnect)
            {
                Helpers.StartNewTask(this.Reconnect);
            }
        }

        private void Reconnect()
        {
            while (!this._disconnecting)
            {
                Thread.Sleep(1000);
                lock (this._lock)
                {
                    // Done when Disconnect or Connect came first.
                    if (this._disconnecting || this._webSocket != null)
                    {
                        return;
                    }

                    if (!this.Open())
                    {
                        continue;
                    }
                }

                Thread.Sleep(ServerOpenDelay);
                this.ConnectionStateChanged.BeginInvoke(this, EventArgs.Empty);
                return;
            }
        }
    }
}
