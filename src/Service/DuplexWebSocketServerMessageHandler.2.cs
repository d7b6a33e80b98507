namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Implements the handler for service messages received on the web socket thread.
    /// </summary>
    public abstract class DuplexWebSocketServerMessageHandler : DuplexWebSocketMessageHandler
    {
        /// <summary>
        /// Number of existing connections registered with the same endpoint.
        /// </summary>
        protected Int32 ConnectionCount { get; private set; } = 0;

        #region From websocket (internal, to be able to update the connection counter)

        /// <summary>
        /// The count is updated before the virtual callback, so an override already sees the new
        /// number of connections.
        /// </summary>
        internal void OnClientOpen(String clientId, Int32 connectionCount) { this.ConnectionCount = connectionCount; this.OnClientOpen(clientId); }

        /// <summary>
        /// The count passed here already reflects the closed client, so an override may find it
        /// zero when the last client leaves.
        /// </summary>
        internal void OnClientClose(String clientId, Int32 connectionCount) { this.ConnectionCount = connectionCount; this.OnClientClose(clientId); }

        #endregion

        #region From websocket (to be overriden)

        /// <summary>
        /// A client connected to the endpoint.
        /// </summary>
        /// <remarks>Running on the web socket thread.</remarks>
        protected virtual void OnClientOpen(String clientId) { }

        /// <summary>
        /// A client disconnected from the endpoint.
        /// </summary>
        /// <remarks>Running on the web socket thread.</remarks>
        protected virtual void OnClientClose(String clientId) { }

        #endregion
    }
}
