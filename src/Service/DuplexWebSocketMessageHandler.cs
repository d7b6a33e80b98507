namespace Zalbevan.Service
{
    using System;
    
    /// <summary>
    /// Handles duplex WebSocket operations.
    /// </summary>
    public abstract partial class DuplexWebSocketMessageHandler
    {
        /// <summary>
        /// A callback delegate into the host of this type for sending requests.
        /// </summary>
        private Func<DuplexWebSocketRequest, DuplexWebSocketResponse> SendRequested;

        /// <summary>
        /// A callback delegate into the host of this type for sending events.
        /// </summary>
        private Action<DuplexWebSocketEvent> SendEventRequested;

        /// <summary>
        /// Callback into the host for pings. Like the other two callbacks, it stays null until
        /// SetCallbacks runs.
        /// </summary>
        private Func<Boolean> SendPingRequested;

        /// <summary>
        /// A constructor of a type that is derived from DuplexWebSocketMessageHandler.
        /// </summary>
        protected DuplexWebSocketMessageHandler()
        {
            // Default timeout for every derived handler; a subclass can change it through the
            // protected setter.
            this.MessageTimeout = 98;
            this.IsEnabled = true;
        }

        /// <summary>
        /// The host wires these callbacks in. Until then, SendRequest returns null, TrySendRequest
        /// and Ping return false, and SendEvent does nothing.
        /// </summary>
        internal void SetCallbacks(Func<DuplexWebSocketRequest, DuplexWebSocketResponse> sendRequested, Action<DuplexWebSocketEvent> sendEventRequested, Func<Boolean> sendPingRequested)
        {
            this.SendRequested = sendRequested;
            this.SendEventRequested = sendEventRequested;
            this.SendPingRequested = sendPingRequested;
        }

        /// <summary>
        /// Gets or sets the timeout in milliseconds for sending requests.
        /// </summary>
        public Int32 MessageTimeout { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message handler is enabled.
        /// </summary>
        public Boolean IsEnabled { get; protected set; }

        /// <summary>
        /// Sends a simple request (no duplex content validation).
        /// </summary>
        /// <param name="name">Simple request name, e.g. START.</param>
        protected Boolean SendSimpleRequest(String name)
        {
            var request = new DuplexWebSocketRequest(name);
            return this.SendSimpleRequest(request);
        }

        /// <summary>
        /// Tries to send a request and waits for the response.
        /// </summary>
        /// <param name="request">Prepared request.</param>
        /// <param name="response">Response or null if unsuccessful.</param>
        protected Boolean TrySendRequest(DuplexWebSocketRequest request, out DuplexWebSocketResponse response)
        {
            // The response is handed back even when Failed is set, so the caller can read
            // ErrorMessage and ErrorCode. The return value is true only for a response that
            // arrived and did not fail.
            response = this.SendRequested?.Invoke(request);
            return response != null && response.Failed == false;
        }

        /// <summary>
        /// Sends a request and waits for the response.
        /// </summary>
        /// <param name="request">Prepared request.</param>
        /// <returns>Response (null if failed).</returns>
        protected DuplexWebSocketResponse SendRequest(DuplexWebSocketRequest request)
        {
            // Returns null when no callback is set or the host returns no response.
            return this.SendRequested?.Invoke(request);
        }

        /// <summary>
        /// Tries to send a request, wait for the response and return its object with casting.
        /// If casting fails from object to specified type, it still tries to create it from JSON.
        /// </summary>
        /// <typeparam name="T">Type of the response object we're expecting.</typeparam>
        /// <param name="request">Prepared request.</param>
        /// <param name="value">Casted object (default if unsuccessful).</param>
        protected Boolean TrySendRequestAndGetObject<T>(DuplexWebSocketRequest request, out T value)
        {
            // Returns false, with value at default, when there is no callback, no response, or the
            // data does not convert.
            value = default(T);
            return this.SendRequest(request)?.TryGetDataAsObject<T>(out value) == true;
        }

        /// <summary>
        /// Sends an event.
        /// </summary>
        /// <remarks>
        /// Helper method.
        /// </remarks>
        /// <param name="event">Event message to send.</param>
        protected void SendEvent(DuplexWebSocketEvent @event)
        {
            this.SendEventRequested?.Invoke(@event);
        }

        /// <summary>
        /// Sends an event.
        /// </summary>
        /// <remarks>
        /// Helper method.
        /// </remarks>
        /// <param name="eventName">Event name.</param>
        /// <param name="data">Optional associated data.</param>
        protected void SendEvent(String eventName, Object data)
        {
            // A null client id leaves the receiver unspecified on the event.
            this.SendEvent(null, eventName, data);
        }

        /// <summary>
        /// Sends an event.
        /// </summary>
        /// <remarks>
        /// Helper method.
        /// </remarks>
        /// <param name="clientId">Client identifier of the receiver.</param>
        /// <param name="eventName">Event name.</param>
        /// <param name="data">Optional associated data.</param>
        protected void SendEvent(String clientId, String eventName, Object data)
        {
            var e = new DuplexWebSocketEvent(clientId, eventName, data);
            this.SendEvent(e);
        }

        /// <summary>
        /// Allows to start or stop the handler activity.
        /// </summary>
        public virtual Boolean Start()
        {
            // The base handler has nothing to start and always reports success. Subclasses
            // override this to add their own work.
            return true;
        }

        /// <summary>
        /// Allows to start or stop the handler activity.
        /// </summary>
        public virtual Boolean Stop()
        {
            return true;
        }

        public Boolean Ping()
        {
            // Returns false when no ping callback has been set.
            return this.SendPingRequested?.Invoke() ?? false;
        }
    }
}
