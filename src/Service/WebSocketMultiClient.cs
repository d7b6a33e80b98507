/*
 * Lets a derived class talk to a local WebSocket server whose port is published in a file. It
 * wraps a DuplexWebSocketClient that gets this instance as its message handler. Connect reads the
 * port from the file in the temp directory, builds a loopback URL and subscribes to the inner
 * client's state changes before connecting. Disconnect closes the connection and removes that
 * subscription. State changes are passed on to this class's own subscribers, and Dispose runs
 * Disconnect once.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Threading;

    public abstract class WebSocketMultiClient : DuplexWebSocketClientMessageHandler, IDisposable
    {
        private readonly DuplexWebSocketClient _client;
        private EventHandler<EventArgs> _connectionStateChangedEvent;

        public WebSocketMultiClient(bool autoReconnect = false)
        {
            this._client = new DuplexWebSocketClient(this, autoReconnect);
        }

        public event EventHandler<EventArgs> ConnectionStateChanged
        {
            // The add and remove accessors each use a compare-exchange loop. If another thread
            // changes the handler list between the read and the swap, the loop reads it again and
            // retries, so concurrent subscribers are not lost.
            add
            {
                EventHandler<EventArgs> prevHandler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    prevHandler = this._connectionStateChangedEvent;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(prevHandler, value);
                }
                while (Interlocked.CompareExchange(ref this._connectionStateChangedEvent, newHandler, prevHandler) != prevHandler);
            }

            remove
            {
                EventHandler<EventArgs> prevHandler;
                EventHandler<EventArgs> newHandler;

                do
                {
                    prevHandler = this._connectionStateChangedEvent;
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(prevHandler, value);
                }
                while (Interlocked.CompareExchange(ref this._connectionStateChangedEvent, newHandler, prevHandler) != prevHandler);
            }
        }

        public Boolean Connect(String rootPath)
        {
            rootPath.CheckNullOrEmptyArgument(nameof(rootPath));

            try
            {
                Tracer.Trace($"{nameof(WebSocketMultiClient)}::{nameof(Connect)} rootPath=\"{rootPath}\"");

                Int32 port = 0;
                var portFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), WebSocketMultiServer.PortFileName);
                var portText = IoHelpers.ReadTextFile(portFilePath);
                // Three cases return false with the same message: the file can't be read, its
                // trimmed text is not an integer, or nothing is listening on that port.
                if (portText == null || !Int32.TryParse(portText.Trim(), out port) || port.IsTcpPortFree())
                {
                    Tracer.Error($"The port fetch file isn't here. That's unexpected.");
                    return false;
                }

                // Indexing [0] is safe because the argument was checked for empty above.
                if (rootPath[0] != '/')
                {
                    rootPath = $"/{rootPath}";
                }

                var serverUrl = $"ws://127.0.0.1:{port}{rootPath}";
                Tracer.Trace($"{nameof(WebSocketMultiClient)}::{nameof(Connect)} rootPath=\"{serverUrl}\"");

                // The handler is attached before connecting, so state changes raised while
                // connecting are passed on. It is still attached if the connection fails.
                this._client.ConnectionStateChanged += this.OnConnectionStateChanged;
                if (!this._client.Connect(serverUrl))
                {
                    Tracer.Error($"{nameof(WebSocketMultiClient)}::{nameof(Connect)} Unable to connect to \"{serverUrl}\"");
                    return false;
                }

                Tracer.Trace($"{nameof(WebSocketMultiClient)}::{nameof(Connect)} Successfully connected");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(WebSocketMultiClient)}::{nameof(Connect)} rootPath=\"{rootPath}\"");
                return false;
            }
        }

        public Boolean Disconnect()
        {
            try
            {
                Tracer.Trace($"{nameof(WebSocketMultiClient)}::{nameof(Disconnect)} endpointUrl=\"{this._client.EndpointUrl}\"");
                this._client.Disconnect();
                this._client.ConnectionStateChanged -= this.OnConnectionStateChanged;
                Tracer.Trace($"{nameof(WebSocketMultiClient)}::{nameof(Disconnect)} Disconnected");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(WebSocketMultiClient)}::{nameof(Disconnect)} endpointUrl=\"{this._client.EndpointUrl}\"");
                return false;
            }
        }

        /// <summary>
        /// The change is raised again with this instance as sender instead of the inner client.
        /// </summary>
        private void OnConnectionStateChanged(Object sender, EventArgs e) => this._connectionStateChangedEvent?.BeginInvoke(this, e);

        #region IDisposable

        private Boolean _disposed = false;

        /// <summary>
        /// The flag makes repeated calls do nothing. Disconnect runs only when disposing is true.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this.Disconnect();
            }

            this._disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
