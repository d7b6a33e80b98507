/*
 * Runs one endpoint on a WebSocketSharp service host, sending to and receiving from its connected
 * sessions. Connect prepares the optional message-log directory and port file, stores the host and
 * calls Start. Disconnect calls Stop and removes the port file. Send, Ping and ConnectionCount all
 * reach sessions through the stored host, so they only see sessions after Connect has supplied
 * one. The host's session callbacks enter through the internal On* methods, which forward to the
 * server message handler or to Receive.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    using WebSocketSharp.Server;

    /// <summary>
    /// Defines endpoint of a <c>DuplexWebSocket</c> service. A single <c>WebSocketService</c> can have multiple <c>DuplexWebSocket</c> endpoints.
    /// </summary>
    public class DuplexWebSocketEndpoint : DuplexWebSocketBase
    {
        /// <summary>
        /// Access to the WebSocketSharp service host for getting the list of connected sessions.
        /// </summary>
        private WebSocketServiceHost _host;

        /// <summary>
        /// Name of directory to write message log to, relative to the 'Tracer.GetLogFileDirectory()'.
        /// </summary>
        private readonly String _logDirectoryName;

        /// <summary>
        /// If not <c>null</c> or empty, contains the message log directory full path.
        /// </summary>
        private String _logDirectoryPath;

        /// <summary>
        /// Name of file to write websocket port to, relative to the 'Helpers.GetZalbevanTempDirectory()'.
        /// </summary>
        private readonly String _portFileName;

        /// <summary>
        /// If not <c>null</c> or empty, contains the websocket port file full path.
        /// </summary>
        private String _portFilePath;

        /// <summary>
        /// Instance of the <c>DuplexWebSocketServerMessageHandler</c>. Provides callbacks for receiving and sending.
        /// </summary>
        private readonly DuplexWebSocketServerMessageHandler _serverMessageHandler;

        /// <summary>
        /// Used in this class only to tag trace and warning messages.
        /// </summary>
        private readonly String _rootPath;

        public String RootPath
        {
            get => this._rootPath;
        }

        public override Boolean IsConnected
        {
            get => this.ConnectionCount > 0;
        }

        public Int32 ConnectionCount
        {
            // Is -1 until Connect stores a host, otherwise the live session count, so IsConnected
            // is false both before Connect and when no client is attached.
            get => this._host?.Sessions.Count ?? -1;
        }

        public DuplexWebSocketEndpoint(DuplexWebSocketServerMessageHandler serverMessageHandler, String rootPath, String logDirectoryName, String portFileName)
            : base(serverMessageHandler)
        {
            this._serverMessageHandler = serverMessageHandler;
            this._logDirectoryName = logDirectoryName;
            this._rootPath = rootPath;
            this._portFileName = portFileName;
        }

        /// <summary>
        /// Any exception from log cleanup, port-file writing or Start is traced and turned into
        /// false, and the host may then be left unset.
        /// </summary>
        public Boolean Connect(Int32 port, WebSocketServiceHost host)
        {
            try
            {
                Tracer.Trace($"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Connect start.");

                if (String.IsNullOrEmpty(this._logDirectoryName) == false &&
                    Tracer.IsWebSocketLoggingEnabled())
                {
                    this._logDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), this._logDirectoryName);

                    // Clears logs left by an earlier run, because WriteMessageToFile writes into
                    // this path.
                    IoHelpers.DeleteDirectory(this._logDirectoryPath);
                }

                if (String.IsNullOrEmpty(this._portFileName) == false)
                {
                    // Port 0 or a negative port writes no file, so _portFilePath stays empty and
                    // Disconnect has nothing to delete.
                    if (port > 0)
                    {
                        this._portFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), this._portFileName);

                        IoHelpers.WriteTextFile(this._portFilePath, port.ToString());
                    }
                }

                // Send, Ping and ConnectionCount read this host to reach the sessions.
                this._host = host;

                this.Start();

                Tracer.Trace($"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Connect success.");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Connect failed.");

                return false;
            }
        }

        /// <summary>
        /// The host is left in place, so ConnectionCount still reports the host's sessions after
        /// this returns.
        /// </summary>
        public Boolean Disconnect()
        {
            try
            {

                Tracer.Trace($"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Disconnect start.");

                this.Stop();

                // Set only when Connect actually wrote the port file.
                if (String.IsNullOrEmpty(this._portFilePath) == false)
                {
                    IoHelpers.DeleteFile(this._portFilePath);
                }

                Tracer.Trace($"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Disconnect success.");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Disconnect failed.");

                return false;
            }
        }

        /// <summary>
        /// Returns true only if every session answers, stopping at the first that does not. With no
        /// sessions it returns true. Without a host, the exception is caught and it returns false.
        /// </summary>
        protected override Boolean Ping()
        {
            try
            {
                foreach (var session in this._host.Sessions.Sessions)
                {
                    if (session.Context.WebSocket.Ping() == false)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(DuplexWebSocketEndpoint)}[{this.RootPath}]: Failed.");

                // Connection failure
                return false;
            }
        }

        protected override void WriteMessageToFile(Int32 messageId, String messageName, String message, Boolean isIncoming)
        {
            // Empty when Connect found no log directory name or WebSocket logging disabled, so no
            // messages are logged.
            if (String.IsNullOrEmpty(this._logDirectoryPath))
            {
                return;
            }

            #pragma warning disable S3358 // Ternary operators should not be nested

            // One file per message, named from the Tracer.GetDateTime() text, id, name and
            // direction, e.g. id 7, name "getStatus", outgoing gives "<time> 7 getStatus
            // Outgoing.log".
            IoHelpers.WriteTextFile(
                Path.Combine(
                    this._logDirectoryPath,
                $"{Tracer.GetDateTime()} {messageId} {messageName} {(isIncoming ? "Incoming" : "Outgoing")}.log"
                ),
                message
            );

            #pragma warning restore S3358 // Ternary operators should not be nested
        }

        protected override Boolean Send(String clientId, String text)
        {
            try
            {
                // A null or empty clientId broadcasts to every session. This returns true even
                // when there are no sessions.
                if (String.IsNullOrEmpty(clientId))
                {
                    // Send to all connected clients
                    foreach (var session in this._host.Sessions.Sessions)
                    {
                        session.Context.WebSocket.Send(text);
                    }
                    return true;
                }
                else
                {
                    // Send to a specific client
                    if (this._host.Sessions.TryGetSession(clientId, out IWebSocketSession session))
                    {
                        session.Context.WebSocket.Send(text);
                        return true;
                    }
                    else
                    {
                        // Client does not exist
                        Tracer.Warning(
                            $"Unable to send message to endpoint : {this.RootPath} (client '{clientId}' does not exist)."
                        );

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Send failures, including a missing host, are logged as warnings and reported as
                // false rather than thrown.
                Tracer.Warning(
                    ex,
                    $"Unable to send message to endpoint : {this.RootPath} (client : {clientId})."
                );

                return false;
            }
        }

        internal void OnClientOpen(String fullPath)
        {
            // The count is read when the callback runs and passed to the handler together with the
            // session path.
            this._serverMessageHandler.OnClientOpen(fullPath, this.ConnectionCount);
        }


        internal void OnClientClose(String fullPath)
        {
            this._serverMessageHandler.OnClientClose(fullPath, this.ConnectionCount);
        }

        /// <summary>
        /// Client errors are ignored.
        /// </summary>
        internal void OnClientError(String fullPath)
        { 
        }

        internal void OnClientMessage(String fullPath, String message)
        {
            // The session path is handed to Receive along with the raw message text.
            this.Receive(fullPath, message);
        }
    }
}
