using System;

namespace Zalbevan.Service
{
    /// <summary>
    /// Simple Zalbevan Message Client for handling common cases
    /// </summary>
    public class ZalbevanMessageSimpleClient : ZalbevanMessageHandler, IDisposable
    {
        // Internal ZalbevanMessageClient instance and its properties etc.
        private readonly ZalbevanMessageClient m_channelClient = new ZalbevanMessageClient();

        /// <summary>
        /// Get the connected status to the server
        /// </summary>
        public Boolean IsConnected => m_channelClient.IsConnected;

        #region Virtual handlers

        /// <summary>
        /// Virtual Dispose
        /// </summary>
        public virtual void Dispose()
        {
            // Disposes the inner client, which disconnects it when it is still connected.
            m_channelClient.Dispose();
        }

        #endregion

        /// <summary>
        /// Connect to server and initialize channel and handlers
        /// </summary>
        public Boolean Connect(String serverName, String channelName)
        {
            // Uses the long connect timeout from configuration instead of waiting without limit.
            if (!m_channelClient.Connect(serverName, ZalbevanServiceConfiguration.MessageLongConnectTimeout)) {
                return false;
            }

            // When the channel cannot be registered, the connection is dropped so no connection is
            // left open without a handler.
            if (!m_channelClient.AddChannel(channelName, this)) {
                m_channelClient.Disconnect();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disconnect from server
        /// </summary>
        public void Disconnect()
        {
            m_channelClient.Disconnect();
        }

        /// <summary>
        /// Sent message and receive a response
        /// </summary>
        protected Boolean SendMessageAndReceiveObject<T>(ZalbevanMessageRequest request, out T value)
        {
            // value stays default unless both the exchange and the data conversion succeed.
            value = default(T);
            ZalbevanMessageResponse response;

            if (!this.SendAndReceiveMessage(request, out response)) {
                return false;
            }

            // A reply that arrives but is marked failed still counts as a failure for the caller.
            if (response.Failed) {
                return false;
            }

            return response.TryGetDataAsObject<T>(out value);
        }
    }
}
