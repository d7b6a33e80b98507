/*
 * Runs a WebSocket server endpoint on top of a WebSocketSharp service host and carries duplex
 * messages between its sessions and a server message handler. Connect clears an optional
 * per-endpoint log directory, writes the listening port to a file in the temp directory, stores
 * the host and then calls Start. Disconnect reverses this by calling Stop and deleting the port
 * file. Send, Ping and the session counters all read the stored host, so they only work after
 * Connect. The OnClient methods forward session events and incoming text to the handler and to
 * Receive.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    /// <summary>
    /// Represents a duplex WebSocket server.
    /// </summary>
    public class DuplexWebSocketEndpoint : DuplexWebSocketBase
    {
        /// <summary>
        /// Null until Connect; Ping and Send then fail inside their try blocks and return false,
        /// and ConnectionCount reports -1.
        /// </summary>
        private WebSocketServiceHost host;

        private readonly DuplexWebSocketServerMessageHandler serverMessageHandler;

        private readonly String logDirectoryName;

        /// <summary>
        /// Set only when a log directory name was given and WebSocket logging is enabled; otherwise
        /// WriteMessageToFile writes nothing.
        /// </summary>
        private String logDirectoryPath;

        private readonly String portFileName;

        /// <summary>
        /// Set only when a port file was actually written, so Disconnect deletes a file only in
        /// that case.
        /// </summary>
        private String portFilePath;

        private readonly String rootPath;

        public String RootPath => this.rootPath;

        public override Boolean IsConnected => this.ConnectionCount > 0;

        /// <summary>
        /// Gives -1 before Connect, so IsConnected is false both then and when no session is open.
        /// </summary>
        public Int32 ConnectionCount => this.host?.Sessions.Count ?? -1;

        public DuplexWebSocketEndpoint(DuplexWebSocketServerMessageHandler serverMessageHandler, String rootPath, String logDirectoryName, String portFileName)
            : base(serverMessageHandler)
        {
            this.serverMessageHandler = serverMessageHandler;
            this.rootPath = rootPath;
            this.logDirectoryName = logDirectoryName;
            this.portFileName = portFileName;
        }

        public Boolean Connect(Int32 port, WebSocketServiceHost host)
        {
            try
            {
                Tracer.Trace($"Opening WebSocket endpoint '{this.RootPath}'");

                #region Initialize log directory

                if (String.IsNullOrEmpty(this.logDirectoryName) == false)
                {
                    if (Tracer.IsWebSocketLoggingEnabled() == true)
                    {
                        // The directory is emptied on every Connect, so it holds only the messages
                        // of the current run.
                        this.logDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), this.logDirectoryName);

                        // Remove all the old files
                        IoHelpers.DeleteDirectory(this.logDirectoryPath);
                    }
                }

                #endregion

                #region Write port file

                if (String.IsNullOrEmpty(this.portFileName) == false)
                {
                    // A port of zero or below writes no port file and leaves portFilePath unset.
                    if (port > 0)
                    {
                        this.portFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), this.portFileName);

                        // Create the port file
                        IoHelpers.WriteTextFile(this.portFilePath, port.ToString());
                    }
                }

                #endregion

                // Stored only after the log and port file steps; if either throws, the method
                // returns false and keeps the previous host.
                this.host = host;

                this.Start();

                Tracer.Trace($"Opened WebSocket endpoint '{this.RootPath}'");
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to open WebSocket endpoint '{this.RootPath}'");
                return false;
            }
        }

        public Boolean Disconnect()
        {
            try
            {
                Tracer.Trace($"Closing WebSocket endpoint '{this.RootPath}'");

                // If Stop throws, the port file is left in place and the method returns false.
                this.Stop();

                #region Remove port file

                if (String.IsNullOrEmpty(this.portFilePath) == false)
                {
                    // Try to delete the port file
                    IoHelpers.DeleteFile(this.portFilePath);
                }

                #endregion

                Tracer.Trace($"Closed WebSocket endpoint '{this.RootPath}'");
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed to close WebSocket endpoint '{this.RootPath}'");
                return false;
            }
        }

        protected override Boolean Ping()
        {
            try
            {
                // Stops at the first session whose ping fails, so later sessions are not pinged;
                // with no sessions the result is true.
                foreach(var session in this.host.Sessions.Sessions)
                {
                    if (session.Context.WebSocket.Ping() == false)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Failed to send ping on WebSocket endpoint '{this.RootPath}'");
                return false;
            }
        }

        protected override void WriteMessageToFile(Int32 messageId, String messageName, String message, Boolean isIncoming)
        {
            if (String.IsNullOrEmpty(this.logDirectoryPath))
            {
                return;
            }

            // For example, message 7 named START that arrived gives "<time> 7 START
            // RECEIVED.json", where the time part comes from Tracer.GetDateTime.
            var fileName = $"{Tracer.GetDateTime()} {messageId} {messageName} {(isIncoming ? "RECEIVED" : "SENT")}.json";
            var filePath = Path.Combine(this.logDirectoryPath, fileName);

            IoHelpers.WriteTextFile(filePath, message);
        }

        protected override Boolean Send(String clientId, String text)
        {
            try
            {
                // A null or empty client ID broadcasts to every session and returns true even when
                // there are none; a throw midway leaves earlier sessions already sent to.
                if (String.IsNullOrEmpty(clientId))
                {
                    foreach (var session in this.host.Sessions.Sessions)
                    {
                        session.Context.WebSocket.Send(text);
                    }

                    return true;
                }
                else if (this.host.Sessions.TryGetSession(clientId, out var session))
                {
                    session.Context.WebSocket.Send(text);
                    return true;
                }
                else
                {
                    Tracer.Warning($"No session in endpoint '{this.RootPath}' with the requested ID '{clientId}'");
                    return false;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Failed to send on WebSocket endpoint '{this.RootPath}' to client '{clientId}'");
                return false;
            }
        }

        internal void OnClientOpen(String clientId)
        {
            // Passes the session count as read at the moment of the callback.
            this.serverMessageHandler.OnClientOpen(clientId, this.ConnectionCount);
        }

        internal void OnClientClose(String clientId)
        {
            this.serverMessageHandler.OnClientClose(clientId, this.ConnectionCount);
        }

        internal void OnClientError(String clientId)
        {
        }

        internal void OnClientMessage(String clientId, String message)
        {
            // Incoming text goes to the base class Receive, which handles it further.
            this.Receive(clientId, message);
        }
    }
}
