/*
 * Runs one loopback WebSocket server and keeps a map of endpoints keyed by root path; each
 * endpoint becomes a websocket-sharp service whose per-session DuplexWebSocketBehavior forwards
 * open, close, error and message events to that endpoint. Endpoints added before Start are
 * registered when Start runs, and ones added while running are registered at once, so AddEndpoint
 * and Start may come in either order. Stop disconnects and forgets every endpoint, so a later
 * Start begins with none until they are added again. The port file is written only after the
 * server has started and holds the port actually bound.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;

    public sealed class DuplexWebSocketServer : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Holds every added endpoint whether or not the server is running; Start walks it to
        /// register services, and Stop empties it.
        /// </summary>
        private readonly DictionaryNoCase<DuplexWebSocketEndpoint> _endpointMap = new DictionaryNoCase<DuplexWebSocketEndpoint>();

        /// <summary>
        /// Set by Start only when a port file name is given; Stop deletes the file it names.
        /// </summary>
        private string _serverPortDescriptorFilePath;
        /// <summary>
        /// Null whenever the server is not running; methods test it to choose between registering a
        /// service now or leaving that to Start.
        /// </summary>
        private WebSocketSharp.Server.WebSocketServer _server;

        #endregion

        #region Public properties

        /// <summary>
        /// Reads 0 while the server is not running.
        /// </summary>
        public Int32 Port => _server?.Port ?? 0;

        #endregion

        #region Public methods

        public Boolean Start(Int32 port, String portFileName)
        {
            try
            {
                Tracer.Trace("DuplexWebSocketServer.Start: Enter");

                // A second Start while running counts as success and leaves the existing port and
                // endpoints untouched.
                if (_server != null)
                {
                    Tracer.Warning($"DuplexWebSocketServer.Start: Already set up Port={Port}");
                    return true;
                }

                // A result of 0 means no usable port was found, and the method fails before any
                // server is created.
                port = ServiceHelpers.GetFixedOrFreeTcpPort(port);
                if (port == 0)
                {
                    Tracer.Warning("DuplexWebSocketServer.Start: Cannot find a free port");
                    return false;
                }

                Tracer.Trace($"DuplexWebSocketServer.Start: Setting up on port #{port}...");
                _server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Loopback, port);

                _server.Log.EnableTraces();
                Tracer.Trace("DuplexWebSocketServer.Start: ...Set up");

                // Registers the endpoints that were added while the server was stopped, before
                // listening begins.
                foreach (var endpoint in _endpointMap.Values)
                {
                    this.StartEndpoint(endpoint);
                }

                _server.Start();

                if (!String.IsNullOrEmpty(portFileName))
                {
                    _serverPortDescriptorFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName);
                    // Writes the running server's port as decimal text, for example "8080" when
                    // bound to port 8080.
                    IoHelpers.WriteTextFile(_serverPortDescriptorFilePath, Port.ToString());
                }

                Tracer.Trace($"DuplexWebSocketServer.Start: Started on port {Port}");
                return true;
            }
            catch (Exception exception)
            {
                // Any exception, including one from an endpoint's registration or from the file
                // write, becomes a false return.
                Tracer.Error("DuplexWebSocketServer.Start: Failed with exception:", exception);
                try
                {
                    _server?.Stop();
                }
                catch (Exception stopException)
                {
                    Tracer.Error("DuplexWebSocketServer.Start: Cleanup failed with exception:", stopException);
                }
                _server = null;
                return false;
            }
        }

        public void Stop()
        {
            try
            {
                // Endpoints are disconnected first, while their service hosts still exist.
                foreach (var endpoint in _endpointMap.Values)
                {
                    endpoint.Disconnect();
                }

                _endpointMap.Clear();

                if (_server != null)
                {
                    Tracer.Trace($"DuplexWebSocketServer.Stop: Stopping server on port #{Port}...");

                    // close (delete) the file indicating the port of this server
                    if (!String.IsNullOrEmpty(_serverPortDescriptorFilePath))
                    {
                        // Deleted before _server.Stop, so the file is already gone even if
                        // stopping throws.
                        IoHelpers.DeleteFile(_serverPortDescriptorFilePath);
                    }

                    _server.Stop();
                    // Clearing the reference makes Port report 0 and lets a later Start create a
                    // fresh server.
                    _server = null;

                    Tracer.Trace($"DuplexWebSocketServer.Stop: ...Stopped");
                }
                else
                {
                    Tracer.Trace("DuplexWebSocketServer.Stop: Not running");
                }
            }
            catch (Exception exception)
            {
                Tracer.Error("DuplexWebSocketServer.Stop: Failed with exception:", exception);
            }
        }

        /// <summary>
        /// Lists the root paths of all added endpoints, whether or not the server is running.
        /// </summary>
        public IEnumerable<String> EnumerateEndpointRootPaths()
        {
            return _endpointMap.Keys;
        }

        public Boolean AddEndpoint(DuplexWebSocketServerMessageHandler messageHandler, String rootPath, String logDirectoryName, String portFileName = null)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer.AddEndpoint: Enter(rootPath={rootPath})");

                // The do/while(false) block runs once; the early returns inside it leave the
                // method directly.
                do
                {
                    // An existing root path is rejected with false, and the stored endpoint is
                    // kept rather than replaced.
                    if (_endpointMap.TryGetValue(rootPath, out var endpoint))
                    {
                        Tracer.Warning($"DuplexWebSocketServer.AddEndpoint: Already exists(rootPath={rootPath})");
                        return false;
                    }

                    endpoint = new DuplexWebSocketEndpoint(messageHandler, rootPath, logDirectoryName, portFileName);

                    _endpointMap[rootPath] = endpoint;

                    // While stopped, the new endpoint only waits in the map until Start registers
                    // it.
                    if (_server != null)
                    {
                        this.StartEndpoint(endpoint);
                    }

                    Tracer.Trace($"DuplexWebSocketServer.AddEndpoint: ...Exit(rootPath={rootPath})");
                }
                while (false);

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"DuplexWebSocketServer.AddEndpoint: Failed(rootPath={rootPath})", exception);
                return false;
            }
        }

        public Boolean RemoveEndpoint(String rootPath)
        {
            try
            {
                Tracer.Trace($"DuplexWebSocketServer.RemoveEndpoint: Enter(rootPath={rootPath})");

                do
                {
                    // Removing an unknown path still returns true, so repeated removal is
                    // harmless.
                    if (!_endpointMap.TryGetValue(rootPath, out var endpoint))
                    {
                        Tracer.Warning("DuplexWebSocketServer.RemoveEndpoint: Does not exist");
                        return true;
                    }

                    // The endpoint is disconnected and dropped from the map even when the server
                    // is not running.
                    endpoint.Disconnect();

                    _endpointMap.Remove(rootPath);

                    if (_server != null)
                    {
                        // The existence check keeps RemoveService from being called for a path
                        // that has no service host.
                        if (_server.WebSocketServices.TryGetServiceHost(rootPath, out _))
                        {
                            _server.WebSocketServices.RemoveService(rootPath);
                        }
                        else
                        {
                            Tracer.Warning("DuplexWebSocketServer.RemoveEndpoint: Service host already gone");
                        }

                        Tracer.Trace($"DuplexWebSocketServer.RemoveEndpoint: ...Removed(rootPath={rootPath})");
                    }
                }
                while(false);

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"DuplexWebSocketServer.RemoveEndpoint: Failed(rootPath={rootPath})", exception);
                return false;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Requires _server to be set, which both callers check. The initializer runs for each new
        /// client session and gives every behavior instance the same endpoint and no close
        /// callback; the endpoint then receives the port and the service host registered under its
        /// root path.
        /// </summary>
        private void StartEndpoint(DuplexWebSocketEndpoint endpoint)
        {
            _server.AddWebSocketService<DuplexWebSocketBehavior>(endpoint.RootPath, b => b.Init(endpoint, null));
            var serviceHost = _server.WebSocketServices[endpoint.RootPath];
            endpoint.Connect(_server.Port, serviceHost);
        }

        #endregion

        #region IDisposable interface

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Stop();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private types

        /// <summary>
        /// websocket-sharp creates one instance per client session; this.ID is that session's
        /// identifier and is passed to every endpoint callback.
        /// </summary>
        private class DuplexWebSocketBehavior : WebSocketSharp.Server.WebSocketBehavior
        {
            #region Private fields

            private DuplexWebSocketEndpoint _endpoint;
            private Action _onClose;

            #endregion

            #region Public methods

            /// <summary>
            /// Called from the initializer in StartEndpoint when the session is created, so
            /// _endpoint is set by the time the overrides run.
            /// </summary>
            public void Init(DuplexWebSocketEndpoint endpoint, Action onClose)
            {
                _endpoint = endpoint;
                _onClose = onClose;
            }

            #endregion

            #region WebSocketBehavior

            /// <inheritdoc/>
            protected override void OnOpen()
            {
                Tracer.Trace($"DuplexWebSocketBehavior(name={this.ID}).OnOpen");
                _endpoint.OnClientOpen(this.ID);
            }

            /// <inheritdoc/>
            protected override void OnClose(WebSocketSharp.CloseEventArgs eventArgs)
            {
                Tracer.Trace($"DuplexWebSocketBehavior(name={this.ID}).OnClose(reason={eventArgs.Reason}, code={eventArgs.Code}, wasClean={eventArgs.WasClean})");
                // The optional callback runs before the endpoint is told of the close.
                _onClose?.Invoke();
                _endpoint.OnClientClose(this.ID);
            }

            /// <inheritdoc/>
            protected override void OnError(WebSocketSharp.ErrorEventArgs eventArgs)
            {
                Tracer.Trace($"DuplexWebSocketBehavior(name={this.ID}).OnError(message={eventArgs.Message}, exception={eventArgs.Exception?.GetType()?.Name}({eventArgs.Exception?.Message}");
                _endpoint.OnClientError(this.ID);
            }

            /// <inheritdoc/>
            protected override void OnMessage(WebSocketSharp.MessageEventArgs eventArgs)
            {
                // Text frames reach the endpoint unchanged; only an extract goes to the log.
                if (eventArgs.IsText)
                {
                    Tracer.Verbose($"DuplexWebSocketBehavior({this.ID}).OnMessage: Text={eventArgs.Data.GetExtract(102)}");
                    _endpoint.OnClientMessage(this.ID, eventArgs.Data);
                    return;
                }

                if (eventArgs.IsBinary)
                {
                    Tracer.Verbose($"DuplexWebSocketBehavior({this.ID}).OnMessage(Binary DataLength={eventArgs.RawData.Length})");

                    // Binary frames are transformed with SimpleEncrypt(73) and then decoded as
                    // UTF-8, so endpoints only ever receive strings.
                    var messageText = System.Text.Encoding.UTF8.GetString(eventArgs.RawData.SimpleEncrypt(73));

                    _endpoint.OnClientMessage(this.ID, messageText);

                    return;
                }

                // A ping is only logged here; nothing is sent from this branch.
                if (eventArgs.IsPing)
                {
                    Tracer.Verbose($"DuplexWebSocketBehavior({this.ID}).OnMessage: Ping, responding");
                    return;
                }

                // Any other kind of message is dropped without reaching the endpoint.
                Tracer.Warning($"DuplexWebSocketBehavior({this.ID}).OnMessage: Unhandled message, discarding");
            }

            #endregion
        }

        #endregion
    }
}
