/*
 * Hosts loopback-only WebSocket endpoints, each registered under a root path and backed by a
 * DuplexWebSocketEndpoint that receives its clients' events. Registered endpoints live in a map.
 * Start creates the server on a fixed or free port, wires every registered endpoint as a websocket
 * service and can write the chosen port to a file in the temp directory. AddEndpoint and
 * RemoveEndpoint change the map and, while the server runs, its services. Per-session
 * EndpointBehavior objects forward open, close, error and message events to their endpoint, and
 * public methods log exceptions and report failure through their return value.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    /// <summary>
    /// A null _webSocketServer means stopped; because Stop also empties the endpoint map, a Start
    /// after Stop runs with no endpoints until they are added again.
    /// </summary>
    public sealed class DuplexWebSocketServer : IDisposable
    {
        /// <summary>
        /// Full path of the port file, set only when Start received a non-empty name, so Stop and
        /// RemoveEndpoint can delete it later.
        /// </summary>
        private String _portFileName = null;
        private WebSocketServer _webSocketServer = null;

        /// <summary>
        /// Reads 0 while no server exists, so callers can query it before Start or after Stop
        /// without a null check.
        /// </summary>
        public Int32 Port => this._webSocketServer?.Port ?? 0;

        /// <summary>
        /// Keyed by root path; entries are kept whether or not the server is running, so endpoints
        /// added before Start are wired when it runs.
        /// </summary>
        private readonly DictionaryNoCase<DuplexWebSocketEndpoint> _webSocketEndpointMap = new DictionaryNoCase<DuplexWebSocketEndpoint>();

        public DuplexWebSocketServer()
        {
        }

        /// <summary>
        /// Returns true on success or when already running, in which case the port and port file
        /// stay as they were; returns false when no port is found or any step throws.
        /// </summary>
        public Boolean Start(Int32 port, String portFileName)
        {
            try
            {
                Tracer.Trace("DuplexWebSocketServer::Start()");

                // Server already started?
                if (this._webSocketServer != null)
                {
                    Tracer.Warning("DuplexWebSocketServer::Start(): Already started on port=" + this.Port);
                    return true;
                }

                // Port assignation
                port = ServiceHelpers.GetFixedOrFreeTcpPort(port);
                // A port of InvalidTcpPort from the helper means neither the requested port nor a
                // free one could be obtained, so nothing is created.
                if (port == ServiceHelpers.InvalidTcpPort)
                {
                    Tracer.Warning("DuplexWebSocketServer::Start(): No TCP port available");
                    return false;
                }

                // Server creation
                Tracer.Trace($"DuplexWebSocketServer::Start(): Initializing on port={port}");
                // Binding to the loopback address means only clients on the same machine can
                // connect.
                this._webSocketServer = new WebSocketServer(System.Net.IPAddress.Loopback, port);
                this._webSocketServer.Log.EnableTraces();

                // Endpoint websockets creation
                foreach (var endpoint in this._webSocketEndpointMap.Values)
                {
                    // Endpoints registered before Start are turned into services here, before the
                    // server begins listening.
                    this.StartEndpoint(endpoint);
                }

                // Starting server
                this._webSocketServer.Start();

                // Create port file
                if (!String.IsNullOrEmpty(portFileName))
                {
                    this._portFileName = Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName);
                    // The port is read back from the server, so the file holds the port actually
                    // in use, e.g. "50123".
                    IoHelpers.WriteTextFile(this._portFileName, this.Port.ToString());
                }

                Tracer.Trace($"DuplexWebSocketServer::Start(): Listening on port={this.Port}");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("DuplexWebSocketServer::Start(): Exception", ex);
                return false;
            }
        }

        public void Stop()
        {
            try
            {
                // Disconnect endpoints
                foreach (var endpoint in this._webSocketEndpointMap.Values)
                {
                    // Every endpoint is disconnected even when no server exists, since AddEndpoint
                    // may have registered endpoints before any Start.
                    endpoint.Disconnect();
                }
                this._webSocketEndpointMap.Clear();

                // Stop server
                if (this._webSocketServer != null)
                {
                    Tracer.Trace($"DuplexWebSocketServer::Stop(): Terminating server on port={this.Port}");

                    // Delete port file
                    if (!String.IsNullOrEmpty(this._portFileName))
                    {
                        // The port file is removed before the server stops, so the file never
                        // names a port with nothing listening behind it.
                        IoHelpers.DeleteFile(this._portFileName);
                    }

                    // Stop server
                    this._webSocketServer.Stop();
                    // Clearing the field lets a later Start create a fresh server instead of
                    // returning early.
                    this._webSocketServer = null;
                    Tracer.Trace($"DuplexWebSocketServer::Stop(): Server terminated");
                }
                else
                {
                    Tracer.Trace("DuplexWebSocketServer::Stop(): No server to terminate");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("DuplexWebSocketServer::Stop(): Exception", ex);
            }
        }

        public IEnumerable<String> EnumerateEndpointRootPaths()
        {
            return this._webSocketEndpointMap.Keys;
        }

        /// <summary>
        /// A root path already present leaves the existing endpoint and its handler in place and
        /// still returns true; the new handler is not used.
        /// </summary>
        public Boolean AddEndpoint(DuplexWebSocketServerMessageHandler messageHandler, String rootPath, String logDirectoryName, String portFileName = null)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer::AddEndpoint(rootPath={rootPath}): Entering...");

                // Add endpoint entry if not already there
                if (this._webSocketEndpointMap.TryGetValue(rootPath, out var endpoint))
                {
                    Tracer.Warning($"DuplexWebSocketServer::AddEndpoint(rootPath={rootPath}): Already registered");
                    return true;
                }

                endpoint = new DuplexWebSocketEndpoint(messageHandler, rootPath, logDirectoryName, portFileName);
                this._webSocketEndpointMap[rootPath] = endpoint;

                // Start endpoint websocket if server already started
                if (this._webSocketServer != null)
                {
                    // When the server is already running, the new endpoint is wired at once;
                    // otherwise Start wires it later.
                    this.StartEndpoint(endpoint);
                }

                Tracer.Trace($"DuplexWebSocketServer::AddEndpoint(rootPath={rootPath}): Leaving");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"DuplexWebSocketServer::AddEndpoint(rootPath={rootPath}): Exception", ex);
                return false;
            }
        }

        public Boolean RemoveEndpoint(String rootPath)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Entering...");

                // Remove endpoint entry if exists
                if (this._webSocketEndpointMap.TryGetValue(rootPath, out var endpoint))
                {
                    // Force endpoint disconnection
                    endpoint.Disconnect();

                    // Remove endpoint from server
                    this._webSocketEndpointMap.Remove(rootPath);
                    // The service is removed only if the running server actually hosts this path;
                    // while stopped there is nothing to remove.
                    if (this._webSocketServer != null && this._webSocketServer.WebSocketServices.TryGetServiceHost(rootPath, out var serviceHost))
                    {
                        this._webSocketServer.WebSocketServices.RemoveService(rootPath);
                    }
                    else
                    {
                        Tracer.Warning($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Endpoint not found");
                    }

                    // Delete port file only when no server is running
                    if (this._webSocketServer == null && !String.IsNullOrEmpty(this._portFileName))
                    {
                        IoHelpers.DeleteFile(this._portFileName);
                    }

                    Tracer.Trace($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Endpoint removed");
                }
                else
                {
                    Tracer.Warning($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Endpoint not found");
                }

                Tracer.Trace($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Leaving");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"DuplexWebSocketServer::RemoveEndpoint(rootPath={rootPath}): Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Requires a running server; both Start and AddEndpoint call it only after
        /// _webSocketServer is set.
        /// </summary>
        private void StartEndpoint(DuplexWebSocketEndpoint endpoint)
        {
            // The initializer lambda runs for each new client session, giving that session's
            // EndpointBehavior the shared endpoint and no close callback.
            this._webSocketServer.AddWebSocketService<EndpointBehavior>(endpoint.RootPath, s => s.Init(endpoint, null));
            var serviceHost = this._webSocketServer.WebSocketServices[endpoint.RootPath];
            // The endpoint receives the listening port and the service host created just above for
            // its path.
            endpoint.Connect(this._webSocketServer.Port, serviceHost);
        }

        //##############################################################

        public void Dispose()
        {
            // Dispose just runs Stop, so disposing a stopped server only empties the endpoint map.
            this.Stop();

            GC.SuppressFinalize(this);
        }

        //##############################################################

        private class EndpointBehavior : WebSocketBehavior
        {
            /// <summary>
            /// Set by Init right after construction, before any event override runs; the overrides
            /// dereference it without a null check.
            /// </summary>
            private DuplexWebSocketEndpoint _endpoint = null;
            private Action _onClose = null;

            public void Init(DuplexWebSocketEndpoint endpoint, Action onClose)
            {
                this._endpoint = endpoint;
                this._onClose = onClose;
            }

            protected override void OnOpen()
            {
                Tracer.Trace("DuplexWebSocketServer::Service::OnOpen(ClientId=" + this.ID + ")");
                this._endpoint.OnClientOpen(this.ID);
            }

            protected override void OnClose(CloseEventArgs args)
            {
                Tracer.Trace($"DuplexWebSocketServer::Service::OnClose(ClientId={this.ID}): Reason={args.Reason}, Code={args.Code}, WasClean={args.WasClean}");
                // The optional close callback runs before the endpoint is told the client closed.
                this._onClose?.Invoke();
                this._endpoint.OnClientClose(this.ID);
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs args)
            {
                Tracer.Trace($"DuplexWebSocketServer::Service::OnError(ClientId={this.ID}): Message={args.Message}, ExceptionType={args.Exception?.GetType()?.Name ?? ""}, ExceptionMessage={args.Exception?.Message ?? ""}");
                this._endpoint.OnClientError(this.ID);
            }

            protected override void OnMessage(MessageEventArgs args)
            {
                // Text
                if (args.IsText)
                {
                    Tracer.Verbose("DuplexWebSocketServer::Service::OnMessage(ClientId=" + this.ID + ", Text): Data=" + args.Data.GetExtract());
                    // Text frames are handed to the endpoint unchanged.
                    this._endpoint.OnClientMessage(this.ID, args.Data);
                    return;
                }

                // Binary
                if (args.IsBinary)
                {
                    Tracer.Verbose($"DuplexWebSocketServer::Service::OnMessage(ClientId={this.ID}, Text): RawLength={args.RawData.Length}");
                    // Binary frames go through SimpleEncrypt with a fixed key and are then decoded
                    // as UTF-8, so the endpoint receives strings for both frame kinds.
                    var data = Encoding.UTF8.GetString(args.RawData.SimpleEncrypt(0xBA8));
                    this._endpoint.OnClientMessage(this.ID, data);
                    return;
                }

                // Ping
                if (args.IsPing)
                {
                    Tracer.Verbose($"DuplexWebSocketServer::Service::OnMessage(ClientId={this.ID}, Ping)");
                    // Pings are only logged and never reach the endpoint.
                    return;
                }

                // Unknown
                Tracer.Warning($"DuplexWebSocketServer::Service::OnMessage(ClientId={this.ID}, Unknown)");
            }
        }
    }

    public abstract class DuplexWebSocketServerMessageHandler : DuplexWebSocketMessageHandler
    {
        /// <summary>
        /// Holds the count passed by the most recent open or close notification; subclasses cannot
        /// set it.
        /// </summary>
        protected Int32 ConnectionCount { get; private set; } = 0;

        /// <summary>
        /// The count is stored before the virtual hook runs, so an override already sees the
        /// updated ConnectionCount.
        /// </summary>
        internal void OnClientOpen(String clientId, Int32 connectionCount)
        {
            this.ConnectionCount = connectionCount;
            this.OnClientOpen(clientId);
        }

        protected virtual void OnClientOpen(String clientId)
        {
        }

        /// <summary>
        /// Same ordering as on open: the count is updated first, then the overridable close hook
        /// runs.
        /// </summary>
        internal void OnClientClose(String clientId, Int32 connectionCount)
        {
            this.ConnectionCount = connectionCount;
            this.OnClientClose(clientId);
        }

        protected virtual void OnClientClose(String clientId)
        {
        }
    }
}
