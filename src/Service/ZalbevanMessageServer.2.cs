/*
 * Exposes the ZalbevanMessageSender base over a LogiConnectionChannelServer transport. Start
 * starts the base's channels, subscribes to the transport's connect, disconnect and message events
 * and starts the transport; those events are forwarded by connection id to the base, and outgoing
 * messages leave through the SendMessage override. Stop undoes these steps, and IsStarted makes a
 * second Start, or a Stop while stopped, log an error and return false. Started and Stopped are
 * raised only after a successful transition.
 */
namespace Zalbevan.Service
{
    using System;

    using Zalbevan.LogiConnection;
    using System.ComponentModel;

    public class ZalbevanMessageServer : ZalbevanMessageSender
    {
        /// <summary>
        /// The same transport is reused across Start and Stop cycles; handlers are attached on each
        /// Start and removed on each Stop or failed Start, so they are not attached twice.
        /// </summary>
        private readonly LogiConnectionChannelServer _logiConnectionChannelServer = new LogiConnectionChannelServer();

        private bool                         _isStarted;

        public String ServerName => this._logiConnectionChannelServer.ServerName;

        public bool IsStarted
        {
            get => this._isStarted;
            private set => this._isStarted = value;
        }

        public event EventHandler<ZalbevanMessageServerStartedEventArgs> Started;

        public event EventHandler<ZalbevanMessageServerStoppedEventArgs> Stopped;

        public ZalbevanMessageServer() : base(true) { }

        /// <summary>
        /// Disposing stops the server; if it was not started, Stop only logs an error and returns
        /// false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        public Boolean Start(String serverName)
        {
            Tracer.Trace($"ZalbevanMessageServer.Start() enter, serverName = {serverName}");

            StringExtensions.CheckNullOrEmptyArgument(serverName, nameof(serverName));

            // A repeated Start leaves the running server and its name untouched and returns false.
            if (this.IsStarted)
            {
                Tracer.Error($"ZalbevanMessageServer.Start() already started, name = {this.ServerName}");
                return false;
            }

            this.StartChannels();

            this._logiConnectionChannelServer.ClientConnected += this.OnClientConnected;
            this._logiConnectionChannelServer.ClientDisconnected += this.OnClientDisconnected;
            this._logiConnectionChannelServer.MessageReceived += this.OnMessageReceived;

            // Handlers are attached before the channel starts, so no client event raised during
            // startup is missed. If starting fails they are detached, channels are stopped with
            // their endpoints kept for a later Start, and IsStarted stays false.
            if (!this._logiConnectionChannelServer.Start(serverName))
            {
                this._logiConnectionChannelServer.ClientConnected -= this.OnClientConnected;
                this._logiConnectionChannelServer.ClientDisconnected -= this.OnClientDisconnected;
                this._logiConnectionChannelServer.MessageReceived -= this.OnMessageReceived;
                this.StopChannels(false);
                return false;
            }

            this.IsStarted = true;

            Tracer.Trace($"ZalbevanMessageServer.Start() Raising Started event, name = {this.ServerName}");

            // Copying the delegate first keeps a handler removed between the null check and the
            // call from causing a NullReferenceException.
            var handler = this.Started;
            if (handler != null)
            {
                handler(this, new ZalbevanMessageServerStartedEventArgs(this.ServerName));
            }

            return true;
        }

        /// <summary>
        /// The public parameterless Stop removes endpoints; the overload that keeps them is hidden
        /// from editors and is the one a failed Start uses.
        /// </summary>
        public Boolean Stop() { return this.Stop(true); }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Boolean Stop(Boolean removeEndpoints)
        {
            Tracer.Trace($"ZalbevanMessageServer.Stop() enter, name = {this.ServerName}");

            if (!this.IsStarted)
            {
                Tracer.Error($"ZalbevanMessageServer.Stop() not started!");
                return false;
            }

            // Channels stop before the transport, and handlers stay attached until the transport
            // has stopped, so events it raises while stopping still reach the base.
            this.StopChannels(removeEndpoints);

            this._logiConnectionChannelServer.Stop();

            this._logiConnectionChannelServer.ClientConnected -= this.OnClientConnected;
            this._logiConnectionChannelServer.ClientDisconnected -= this.OnClientDisconnected;
            this._logiConnectionChannelServer.MessageReceived -= this.OnMessageReceived;

            this.IsStarted = false;

            Tracer.Trace($"ZalbevanMessageServer.Stop() stopped!, name = {this.ServerName}");

            var handler = this.Stopped;
            if (handler != null)
            {
                handler(this, new ZalbevanMessageServerStoppedEventArgs(this.ServerName));
            }

            return true;
        }

        private void OnClientConnected(Object sender, LogiConnectionClientConnectedEventArgs e)
        {
            // The transport's connection id is passed on as the client identifier.
            this.ClientConnected(e.ConnectionId);
        }

        private void OnClientDisconnected(Object sender, LogiConnectionClientDisconnectedEventArgs e)
        {
            this.ClientDisconnected(e.ConnectionId);
        }

        private void OnMessageReceived(Object sender, LogiConnectionChannelMessageReceivedEventArgs e)
        {
            this.MessageReceived(e.ConnectionId, e.ChannelName, e.Message);
        }

        protected override Boolean SendMessage(String clientId, String channelName, Byte[] message)
        {
            // Sends with no flags and returns the transport's success result unchanged.
            return this._logiConnectionChannelServer.SendMessage(clientId, channelName, LogiConnectionFlags.None, message);
        }
    }
}
