/*
 * Wraps one LogiConnectionChannelClient and adapts its events to the ZalbevanMessageSender base.
 * Connection events start or stop the base's channels and update IsConnected, then call the base's
 * ClientConnected or ClientDisconnected; received messages go straight to MessageReceived.
 * IsConnected changes only in those handlers and in the two Disconnect methods, so a successful
 * Connect leaves it unchanged until the connected event fires. Messages always go to the single
 * server.
 */
namespace Zalbevan.Service
{
    using System;

    using Logi.LocalConnection;

    /// <summary>
    /// A message client that can connect to a Zalbevan server.
    /// </summary>
    public class ZalbevanMessageClient : ZalbevanMessageSender
    {
        private readonly LogiConnectionChannelClient _zalbevanClient = new LogiConnectionChannelClient();

        public String ServerName => this._zalbevanClient.ServerName;

        private Boolean _isConnected = false;
        public Boolean IsConnected 
        {
            get => this._isConnected; 
            private set => this._isConnected = value; 
        }

        public ZalbevanMessageClient() : base(false)
        {
            // Handlers are attached once here and detached in Dispose before the final Disconnect.
            this._zalbevanClient.ClientConnected += this.OnClientConnected;
            this._zalbevanClient.ClientDisconnected += this.OnClientDisconnected;
            this._zalbevanClient.MessageReceived += this.OnMessageReceived;
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this._zalbevanClient.ClientConnected -= this.OnClientConnected;
                this._zalbevanClient.ClientDisconnected -= this.OnClientDisconnected;
                this._zalbevanClient.MessageReceived -= this.OnMessageReceived;

                // When the client is not connected, Disconnect only logs an error and returns, so
                // disposing an unconnected client ends there.
                this.Disconnect();
            }
        }

        public Boolean Connect(String serverName) => this.Connect(serverName, -1);

        /// <summary>
        /// Returns the library's result and logs an error on failure; unlike ConnectAsync, it
        /// neither validates the name nor checks IsConnected.
        /// </summary>
        public Boolean Connect(String serverName, Int32 millisecondsTimeout)
        {
            if (this._zalbevanClient.Connect(serverName, millisecondsTimeout) == false)
            {
                Tracer.Error("Failed to connect to server '" + serverName + "'");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns without a result; IsConnected turns true only once OnClientConnected runs.
        /// </summary>
        public void ConnectAsync(String serverName)
        {
            serverName.CheckNullOrEmptyArgument(nameof(serverName));

            if (this.IsConnected)
            {
                Tracer.Error("Client is already connected to '" + this.ServerName + "'");
                return;
            }

            this._zalbevanClient.ConnectAsync(serverName);
        }

        public void Disconnect()
        {
            if (!this.IsConnected)
            {
                Tracer.Error($"{nameof(this.Disconnect)}: Not connected");
                return;
            }

            // Channels are stopped before the connection closes, and IsConnected is cleared
            // without waiting for the disconnected event.
            this.StopChannels();
            this._zalbevanClient.Disconnect();
            this.IsConnected = false;
        }

        public void DisconnectAsync()
        {
            if (!this.IsConnected)
            {
                Tracer.Error($"{nameof(this.DisconnectAsync)}: Not connected");
                return;
            }

            this.StopChannels();
            this._zalbevanClient.DisconnectAsync();
            this.IsConnected = false;
        }

        /// <summary>
        /// Channels start and IsConnected is set before the base is notified, so code reacting to
        /// ClientConnected sees the client already marked connected.
        /// </summary>
        private void OnClientConnected(Object sender, LogiConnectionClientConnectedEventArgs e)
        {
            this.StartChannels();
            this.IsConnected = true;
            this.ClientConnected(e.ConnectionId);
        }

        private void OnClientDisconnected(Object sender, LogiConnectionClientDisconnectedEventArgs e)
        {
            this.StopChannels();
            this.IsConnected = false;   
            this.ClientDisconnected(e.ConnectionId);
        }

        private void OnMessageReceived(Object sender, LogiConnectionChannelMessageReceivedEventArgs e) => this.MessageReceived(e.ConnectionId, e.ChannelName, e.Message);

        protected override Boolean SendMessage(String clientId, String channelName, Byte[] message)
        {
            // clientId is not used because there is only one server connection; the message is
            // sent on the named channel with no flags.
            return this._zalbevanClient.SendMessage(channelName, LogiConnectionFlags.None, message);
        }
    }
}
