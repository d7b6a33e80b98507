using System;
using System.Threading;
using Zalbevan.LogiConnection;

namespace Zalbevan.Service
{
    /// <summary>
    /// Zalbevan Service LogiConnection handler for client messages (e.g. over named pipes) so it can send and receive messages and perform own actions.
    /// </summary>
    public class ZalbevanMessageClient : ZalbevanMessageSender
    {
        /// <summary>
        /// Wraps the channel client; its events drive the IsConnected state and the channel
        /// lifecycle.
        /// </summary>
        private readonly LogiConnectionChannelClient m_client;
        private Boolean m_isConnected = false;

        /// <summary>
        /// Get server name
        /// </summary>
        public String ServerName => m_client.ServerName;

        /// <summary>
        /// Get Logi connection status.
        /// </summary>
        public Boolean IsConnected
        {
            get
            {
                return m_isConnected;
            }

            private set
            {
                m_isConnected = value;
            }
        }

        /// <summary>
        /// Non-sealed constructor
        /// </summary>
        public ZalbevanMessageClient() : base(false)
        {
            m_client = new LogiConnectionChannelClient();

            // Handlers are added here and removed in Dispose, so the client does not keep this
            // object alive after disposal.
            m_client.ClientConnected += OnClientConnected;
            m_client.ClientDisconnected += OnClientDisconnected;
            m_client.MessageReceived += OnMessageReceived;
        }

        /// <summary>
        /// Dispose of object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing) {
                m_client.ClientConnected -= OnClientConnected;
                m_client.ClientDisconnected -= OnClientDisconnected;
                m_client.MessageReceived -= OnMessageReceived;

                // Disconnect only logs and returns when the client is already disconnected, so
                // calling Dispose then is harmless.
                this.Disconnect();
            }
        }

        /// <summary>
        /// Connect to the remote server.
        /// </summary>
        public Boolean Connect(String serverName)
        {
            // Timeout.Infinite blocks until the server accepts the connection.
            return this.Connect(serverName, Timeout.Infinite);
        }

        /// <summary>
        /// Connect to the remote server.
        /// </summary>
        public Boolean Connect(String serverName, Int32 millisecondsTimeout)
        {
            // A true result does not set IsConnected; that happens only when the ClientConnected
            // event arrives.
            if (!m_client.Connect(serverName, millisecondsTimeout)) {
                Tracer.Error("Connect - Error connection to server: " + serverName + ", was not established from the Core that the Service is running within");
                return false;
            }

            return true;
        }

        /// <summary>
        ///  Connect to server async
        /// </summary>
        /// <param name="serverName"></param>
        public void ConnectAsync(String serverName)
        {
            serverName.CheckNullOrEmptyArgument(nameof(serverName));
            // Only guards connections that are already complete; a connection still in progress
            // does not stop a second call.
            if (IsConnected) {
                Tracer.Error("Connection to server already exists: " + this.ServerName);
                return;
            }
            m_client.ConnectAsync(serverName);
        }

        /// <summary>
        /// Disconnect from the remote server sync
        /// </summary>
        public void Disconnect()
        {
            if (!this.IsConnected) {
                Tracer.Error("Disconnect - Error not connected to server");
                return;
            }

            // Service explicitly sends the shutdown message
            this.StopChannels();

            // Channels are stopped before the transport closes so the shutdown message can still
            // be sent.
            m_client.Disconnect();
            this.IsConnected = false;
        }

        /// <summary>
        /// Disconnect from the remote server async
        /// </summary>
        public void DisconnectAsync()
        {
            if (!this.IsConnected) {
                Tracer.Error("DisconnectAsync - Error not connected to server");
                return;
            }

            // Service explicitly sends the shutdown message
            this.StopChannels();

            m_client.DisconnectAsync();
            // The flag is cleared at once, even though the asynchronous disconnect may still be
            // running.
            this.IsConnected = false;
        }

        /// <summary>
        /// Client connected
        /// </summary>
        private void OnClientConnected(Object sender, LogiConnectionClientConnectedEventArgs e)
        {
            // Channels are started before the flag is set, so any code that sees IsConnected also
            // finds the channels running.
            this.StartChannels();
            this.IsConnected = true;

            this.ClientConnected(e.ConnectionId);
        }

        /// <summary>
        /// Client disconnected
        /// </summary>
        private void OnClientDisconnected(Object sender, LogiConnectionClientDisconnectedEventArgs e)
        {
            // Also reached when the server drops the connection, so channels stop without an
            // explicit Disconnect call.
            this.StopChannels();
            this.IsConnected = false;

            this.ClientDisconnected(e.ConnectionId);
        }

        /// <summary>
        /// Message received
        /// </summary>
        private void OnMessageReceived(Object sender, LogiConnectionChannelMessageReceivedEventArgs e)
        {
            this.MessageReceived(e.ConnectionId, e.ChannelName, e.Message);
        }

        /// <summary>
        /// Send message to the server over the given channel
        /// </summary>
        protected override Boolean SendMessage(String clientId, String channelName, Byte[] message)
        {
            // clientId is ignored; a client has only one server connection.
            return m_client.SendMessage(channelName, LogiConnectionFlags.None, message);
        }
    }
}
