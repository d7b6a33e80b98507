namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    /// <summary>
    /// Server for duplex communication over WebSocket.
    /// </summary>
    public sealed class DuplexWebSocketServer : IDisposable
    {
        /// <summary>
        /// Endpoints are keyed by root path without regard to case, so "/A" and "/a" are the same
        /// endpoint and the second add fails.
        /// </summary>
        private readonly DictionaryNoCase<DuplexWebSocketEndpoint> _endpoints = new DictionaryNoCase<DuplexWebSocketEndpoint>();
        /// <summary>
        /// Set only when Start was given a port file name; Stop and RemoveEndpoint delete the file
        /// at this path.
        /// </summary>
        private string _portFileName;

        /// <summary>
        /// Null while stopped; Port, AddEndpoint and RemoveEndpoint test it to tell whether the
        /// server is running.
        /// </summary>
        private WebSocketServer _wsServer;

        /// <summary>
        /// WebSocket server port number.
        /// </summary>
        public Int32 Port => this._wsServer?.Port ?? 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplexWebSocketServer"/> class.
        /// </summary>
        public DuplexWebSocketServer()
        {
        }

        #region Server

        /// <summary>
        /// Starts the WebSocket server.
        /// </summary>
        /// <param name="port">Local TCP port to use (or null).
        /// If the port is unavailable, another free port will be used.</param>
        /// <param name="portFileName">A temporary file to store the port number in (or null).</param>
        /// <returns><b>true</b> when started successfully, <b>false</b> otherwise (with port number 0).</returns>
        public Boolean Start(Int32 port, String portFileName)
        {
            // Every failure, including one from an endpoint's Connect, is logged and reported as
            // false instead of thrown.
            try
            {
                Tracer.Trace("DuplexWebSocketServer.Start");

                // A second Start keeps the first server and its port; the new port and port file
                // name are ignored.
                if (this._wsServer != null)
                {
                    Tracer.Warning($"DuplexWebSocketServer already running on port {this.Port}");

                    return true;
                }

                // Find a free port in case requested port is not available
                port = ServiceHelpers.GetFixedOrFreeTcpPort(port);
                // Zero means no fixed or free port could be found; nothing has been created yet,
                // so there is nothing to undo.
                if (port == 0)
                {
                    Tracer.Warning("No available port for DuplexWebSocketServer");
                    return false;
                }

                Tracer.Trace($"DuplexWebSocketServer listening on port {port}");
                // Bound to loopback only, so only processes on this machine can connect.
                this._wsServer = new WebSocketServer(System.Net.IPAddress.Loopback, port);

                // Enable WebSocket server traces (WebSocketServer is hard-wired to log at debug level)
                this._wsServer.Log.EnableTraces();

                // Start listening on all previously added endpoints
                foreach (var endpoint in this._endpoints.Values)
                {
                    // Endpoints added before Start are registered here, before the server starts,
                    // so each has its service host when clients can first connect.
                    this.StartEndpoint(endpoint);
                }

                // Start the WebSocket server
                this._wsServer.Start();

                // Save the port number to a temporary file
                if (!String.IsNullOrEmpty(portFileName))
                {
                    // The file holds the actual port, which may differ from the requested one when
                    // that was busy.
                    this._portFileName = Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName);
                    IoHelpers.WriteTextFile(this._portFileName, this.Port.ToString());
                }

                Tracer.Trace($"DuplexWebSocketServer started on port {this.Port}");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("DuplexWebSocketServer could not be started", ex);
                this._wsServer?.Stop();
                this._wsServer = null;
                return false;
            }
        }

        /// <summary>
        /// Stops the WebSocket server.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Endpoints are disconnected and forgotten, so a later Start begins with none and
                // each must be added again.
                foreach (var endpoint in this._endpoints.Values)
                {
                    endpoint.Disconnect();
                }
                this._endpoints.Clear();

                if (this._wsServer != null)
                {
                    Tracer.Trace($"DuplexWebSocketServer stopping on port {this.Port}");

                    // Remove port file if exists
                    if (!String.IsNullOrEmpty(this._portFileName))
                    {
                        // The port file is deleted before the server stops, so nothing reads a
                        // port whose server is going away.
                        IoHelpers.DeleteFile(this._portFileName);
                    }

                    // Stop the WebSocket server
                    this._wsServer.Stop();
                    // Clearing this lets Start run again and makes Port return 0.
                    this._wsServer = null;
                    Tracer.Trace("DuplexWebSocketServer stopped");
                }
                else
                {
                    Tracer.Trace("DuplexWebSocketServer stopped but was not running");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("DuplexWebSocketServer could not be stopped", ex);
            }
        }

        /// <summary>
        /// Enumerates the current endpoints.
        /// </summary>
        public IEnumerable<String> EnumerateEndpointRootPaths() => this._endpoints.Keys;

        /// <summary>
        /// Adds a new endpoint (or fails if endpoint with the same root path already exists).
        /// </summary>
        /// <remarks>Running on the web socket thread.</remarks>
        /// <param name="messageHandler">The internal message handler.</param>
        /// <param name="rootPath">Endpoint path.</param>
        /// <param name="logDirectoryName">The directory name under "LogiPluginService" in AppData\Local\Temp, where logger file is placed.</param>
        /// <param name="portFileName">A temporary file to store the port number in (or null).</param>
        /// <returns><b>true</b> when added successfully, <b>false</b> otherwise.</returns>
        public Boolean AddEndpoint(DuplexWebSocketServerMessageHandler messageHandler, String rootPath, String logDirectoryName, String portFileName = null)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer.AddEndpoint '{rootPath}'");
                // A duplicate root path leaves the existing endpoint and its handler in place.
                if (this._endpoints.TryGetValue(rootPath, out var endpoint))
                {
                    Tracer.Warning($"DuplexWebSocketServer.AddEndpoint endpoint '{rootPath}' already exists");
                    return false;
                }

                endpoint = new DuplexWebSocketEndpoint(messageHandler, rootPath, logDirectoryName, portFileName);
                // Stored before it is started, so if StartEndpoint throws, the endpoint stays in
                // the table and a retry with the same path returns false.
                this._endpoints[rootPath] = endpoint;

                // While stopped, the endpoint only waits in the table; Start registers it later.
                if (this._wsServer != null)
                {
                    this.StartEndpoint(endpoint);
                }

                Tracer.Trace($"DuplexWebSocketServer.AddEndpoint endpoint '{rootPath}' added");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"DuplexWebSocketServer.AddEndpoint '{rootPath}' failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes an endpoint.
        /// </summary> 
        /// <remarks>Running on the web socket thread.</remarks>
        /// <param name="rootPath">Endpoint path.</param>
        /// <returns><b>true</b> when removed successfully, <b>false</b> if not exists.</returns>
        public Boolean RemoveEndpoint(String rootPath)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer.RemoveEndpoint '{rootPath}'");
                // Removing an unknown path counts as success, so a remove may be repeated.
                if (!this._endpoints.TryGetValue(rootPath, out var endpoint))
                {
                    Tracer.Warning("DuplexWebSocketServer.RemoveEndpoint endpoint does not exist");
                    // Not a failure
                    return true;
                }

                endpoint.Disconnect();
                this._endpoints.Remove(rootPath);

                // The service host exists only if the endpoint was started while the server ran.
                if (this._wsServer?.WebSocketServices.TryGetServiceHost(rootPath, out _) == true)
                {
                    this._wsServer.WebSocketServices.RemoveService(rootPath);
                }
                else
                {
                    Tracer.Warning("DuplexWebSocketServer.RemoveEndpoint root path not found");
                }

                // Remove port file only when no server is running
                if (this._wsServer == null && !String.IsNullOrEmpty(this._portFileName))
                {
                    IoHelpers.DeleteFile(this._portFileName);
                }

                Tracer.Trace($"DuplexWebSocketServer.RemoveEndpoint '{rootPath}' removed");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"DuplexWebSocketServer.RemoveEndpoint '{rootPath}' failed", ex);
                return false;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Requires a non-null server; both callers check that first.
        /// </summary>
        private void StartEndpoint(DuplexWebSocketEndpoint endpoint)
        {
            // Always called from add, either before or after the WebSocket server was started
            this._wsServer.AddWebSocketService<InternalWebSocketBehavior>(endpoint.RootPath, x => x.Init(endpoint, null));

            // Connect the endpoint outside service creator, so it is after the service host has been created
            var serviceHost = this._wsServer.WebSocketServices[endpoint.RootPath];
            // The endpoint receives the server's actual port along with the service host it was
            // just given.
            endpoint.Connect(this._wsServer.Port, serviceHost);
        }

        #endregion

        #region InternalWebSocketBehavior

        /// <summary>
        /// websocket-sharp creates one instance per client session through the service creator, and
        /// each instance forwards its events to the endpoint.
        /// </summary>
        private class InternalWebSocketBehavior : WebSocketBehavior
        {
            private DuplexWebSocketEndpoint _endpoint;
            /// <summary>
            /// Init is always given null here, so this callback never runs.
            /// </summary>
            private Action _onCleanup;

            public void Init(DuplexWebSocketEndpoint endpoint, Action onCleanup)
            {
                this._endpoint = endpoint;
                this._onCleanup = onCleanup;
            }

            protected override void OnOpen()
            {
                Tracer.Trace($"Client {this.ID} connected to server");
                // ID is the session identifier websocket-sharp assigns to this client; the
                // endpoint uses it to tell clients apart.
                this._endpoint.OnClientOpen(this.ID);
            }

            protected override void OnClose(CloseEventArgs args)
            {
                Tracer.Trace($"Client {this.ID} disconnected ({args.Reason}) code {args.Code}, clean {args.WasClean}");
                // The cleanup callback runs before the endpoint is told the client left.
                this._onCleanup?.Invoke();
                this._endpoint.OnClientClose(this.ID);
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs args)
            {
                var ex = args.Exception;

                // Exception may be null, so both its type name and message fall back to empty
                // strings.
                Tracer.Trace($"Client {this.ID} error '{args.Message}' ({ex?.GetType()?.Name ?? String.Empty}:{ex?.Message ?? String.Empty})");
                this._endpoint.OnClientError(this.ID);
            }

            protected override void OnMessage(MessageEventArgs args)
            {
                String messageText = null;

                if (args.IsText)
                {
                    // Invoke message handler
                    Tracer.Verbose($"Client {this.ID} message Text '{args.Data.GetExtract(94)}'");
                    // Text frames are passed to the endpoint as they arrive, without decryption.
                    this._endpoint.OnClientMessage(this.ID, args.Data);
                }
                else if (args.IsBinary)
                {
                    Tracer.Verbose($"Client {this.ID} message Binary ({args.RawData.Length} bytes)");

                    // Always decrypt, as we do not know if the sender encrypted the binary message
                    messageText = System.Text.Encoding.UTF8.GetString(args.RawData.SimpleEncrypt(65));

                    // Invoke message handler
                    this._endpoint.OnClientMessage(this.ID, messageText);
                }
                else if (args.IsPing)
                {
                    Tracer.Verbose($"Client {this.ID} ping");
                }
                else
                {
                    // ContextWebSocket is a closed source, but supports also connection confirmation and message contexts
                    Tracer.Warning($"Client {this.ID} unknown message data");
                }
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Called to close open resources or connections.
        /// </summary>
        /// <remarks>Can run on any thread.</remarks>
        public void Dispose()
        {
            // Stop catches and logs its own failures, so Dispose does not throw from it.
            this.Stop();
            GC.SuppressFinalize(obj: this);
        }

        #endregion
    }
}
