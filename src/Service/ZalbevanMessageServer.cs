/*
 * Hosts a named local-connection server, forwards its connect, disconnect and message events to
 * base-class methods, and overrides SendMessage to write through that server. Start validates the
 * name, starts the channels, attaches the event handlers and then starts the server, undoing those
 * steps if the server fails. Stop halts channels and server, detaches handlers, clears IsStarted
 * and raises Stopped. IsStarted rejects a second Start or a Stop while stopped, and Started and
 * Stopped are raised only on a successful change.
 */
namespace Zalbevan.Service
{
    using System;
    using System.ComponentModel;

    public class ZalbevanMessageServer : ZalbevanMessageSender
    {
        private readonly Logi.LocalConnection.LogiConnectionChannelServer Server = new Logi.LocalConnection.LogiConnectionChannelServer();

        private Boolean _isStarted = false;

        public String ServerName => this.Server.ServerName;

        public Boolean IsStarted { get => this._isStarted; private set => this._isStarted = value; }

        public event EventHandler<ZalbevanMessageServerStartedEventArgs> Started;
        public event EventHandler<ZalbevanMessageServerStoppedEventArgs> Stopped;

        // ***************
        // PUBLIC METHODS
        // ***************

        public ZalbevanMessageServer() : base(true)
        { }

        /// <summary>
        /// Disposing stops with endpoints removed; if the server was never started, Stop only logs
        /// an error and returns false.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        public Boolean Start(String serverName)
        {
            Tracer.Trace($"{nameof(ZalbevanMessageServer)}.{nameof(Start)}({serverName})");

            // Null or empty names are rejected before any state changes.
            if (serverName is null or { Length: 0 })
            {
                Tracer.Error($"{nameof(ZalbevanMessageServer)}.{nameof(Start)}: ServerName is invalid");
                return false;
            }

            if (this.IsStarted)
            {
                Tracer.Error($"{nameof(ZalbevanMessageServer)}.{nameof(Start)}: This server is already started");
                return false;
            }

            // Channels and handlers are set up before Server.Start so events raised as soon as the
            // server starts already reach this class.
            this.StartChannels();

            this.Server.ClientDisconnected += this.OnClientDisconnected;
            this.Server.ClientConnected += this.OnClientConnected;
            this.Server.MessageReceived += this.OnMessageReceived;

            // On failure the handlers are detached, the channels stop with their endpoints kept for
            // a later Start, IsStarted stays false and Started is not raised.
            if (!this.Server.Start(serverName))
            {
                this.Server.ClientDisconnected -= this.OnClientDisconnected;
                this.Server.ClientConnected -= this.OnClientConnected;
                this.Server.MessageReceived -= this.OnMessageReceived;
                this.StopChannels(false);
                return false;
            }

            // Started is raised synchronously after IsStarted is set, so an exception from a
            // handler escapes Start with the server left started.
            this.IsStarted = true;
            this.Started?.Invoke(this, new(this.ServerName));

            Tracer.Trace($"{nameof(ZalbevanMessageServer)}.{nameof(Start)}: Successfully started '{this.ServerName}'");
            return true;
        }

        public Boolean Stop()
        {
            return this.Stop(removeEndpoints: true);
        }

        /// <summary>
        /// Passing false keeps channel endpoints, as the failed-start path in Start does.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Boolean Stop(Boolean removeEndpoints)
        {
            Tracer.Trace($"{nameof(ZalbevanMessageServer)}.{nameof(Stop)}({this.ServerName}): Stopping...");

            if (!this.IsStarted)
            {
                Tracer.Error($"{nameof(ZalbevanMessageServer)}.{nameof(Stop)}: Called while not started");
                return false;
            }

            // Channels stop before the underlying server, and handlers are detached only after
            // Server.Stop returns.
            this.StopChannels(removeEndpoints);
            this.Server.Stop();
            this.Server.ClientConnected -= this.OnClientConnected;
            this.Server.ClientDisconnected -= this.OnClientDisconnected;
            this.Server.MessageReceived -= this.OnMessageReceived;
            this.IsStarted = false;

            Tracer.Trace($"{nameof(ZalbevanMessageServer)}.{nameof(Stop)}({this.ServerName}): Closing...");

            this.Stopped?.Invoke(this, new(this.ServerName));

            return true;
        }

        private void OnClientConnected(Object _, Logi.LocalConnection.LogiConnectionClientConnectedEventArgs args)
        {
            this.ClientConnected(args.ConnectionId);
        }

        private void OnClientDisconnected(Object _, Logi.LocalConnection.LogiConnectionClientDisconnectedEventArgs args)
        {
            this.ClientDisconnected(args.ConnectionId);
        }

        private void OnMessageReceived(Object _, Logi.LocalConnection.LogiConnectionChannelMessageReceivedEventArgs args)
        {
            this.MessageReceived(args.ConnectionId, args.ChannelName, args.Message);
        }

        /// <summary>
        /// Sends with no connection flags and returns the server call's Boolean result unchanged.
        /// </summary>
        protected override Boolean SendMessage(String clientId, String channelName, Byte[] message)
        {
            return this.Server.SendMessage(clientId, channelName, Logi.LocalConnection.LogiConnectionFlags.None, message);
        }
    }
}
