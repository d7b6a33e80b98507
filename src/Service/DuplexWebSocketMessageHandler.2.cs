using System;

namespace Zalbevan.Service
{
    /// <summary>
    /// Base class for DuplexWebSocket message handler.
    /// Derive from <c>DuplexWebSocketServerMessageHandler</c> or <c>DuplexWebSocketClientMessageHandler</c>.
    /// </summary>
    public abstract partial class DuplexWebSocketMessageHandler
    {
        /// <summary>
        /// Null until SetCallbacks runs; every send path uses ?. so an unwired handler yields null,
        /// false or a dropped event instead of throwing.
        /// </summary>
        private Func<DuplexWebSocketRequest, DuplexWebSocketResponse> _sendRequestCallback;

        private Action<DuplexWebSocketEvent> _sendEventCallback;

        private Func<Boolean> _pingCallback;

        /// <summary>
        /// Gets the <c>DuplexWebSocket</c> message timeout in milliseconds.
        /// Default message timeout is 0 (no timeout).
        /// Override this in a derived <c>DuplexWebSocket</c> to provide a custom message timeout.
        /// </summary>
        public Int32 MessageTimeout { get; protected set; } = 0;

        /// <summary>
        /// Gets a value indicating whether this <c>DuplexWebSocket</c> message handler is enabled.
        /// Plugins can use this to check if the corresponding service is available.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this <c>DuplexWebSocket</c> message handler is enabled; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsEnabled { get; protected set; } = true;

        /// <summary>
        /// Callbacks may be replaced at any time; a later call overwrites all three, and passing
        /// null disables the matching operation.
        /// </summary>
        internal void SetCallbacks(Func<DuplexWebSocketRequest, DuplexWebSocketResponse> sendRequestCallback, Action<DuplexWebSocketEvent> sendEventCallback, Func<Boolean> pingCallback)
        {
            this._sendRequestCallback = sendRequestCallback;
            this._sendEventCallback = sendEventCallback;
            this._pingCallback = pingCallback;
        }

        /// <summary>
        /// Sends a simple request.
        /// </summary>
        /// <remarks>
        /// This method can be used for methods that do <i>not</i> need a response.
        /// </remarks>
        /// <param name="name">The request message name.</param>
        /// <returns><c>true</c> if the request has been handled successfully. Otherwise <c>false</c>.</returns>
        protected Boolean SendSimpleRequest(String name)
        {
            var request = new DuplexWebSocketRequest(name);

            return this.SendSimpleRequest(request);
        }

        /// <summary>
        /// Sends a request and returns the response.
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <param name="response">If request handling succeeds, will contain the response.</param>
        /// <returns><c>true</c> if the response was received successfully. Otherwise <c>false</c>.</returns>
        protected Boolean TrySendRequest(DuplexWebSocketRequest request, out DuplexWebSocketResponse response)
        {
            // A null response means no callback was set or nothing came back; both count as
            // failure along with a response marked Failed.
            response = this._sendRequestCallback?.Invoke(request);

            return response != null && response.Failed == false;
        }

        /// <summary>
        /// Sends the request and returns the response.
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <returns>Response if the request was sent successfully, otherwise <c>null</c>.</returns>
        protected DuplexWebSocketResponse SendRequest(DuplexWebSocketRequest request)
        {
            // Unlike TrySendRequest, this returns a failed response as is, so callers must check
            // Failed themselves.
            return this._sendRequestCallback?.Invoke(request);
        }

        /// <summary>
        /// Sends the request and returns the response data as an object of a specific type.
        /// </summary>
        /// <typeparam name="T">The type of data to expect in the response.</typeparam>
        /// <param name="request">The request to send.</param>
        /// <param name="value">The response data if available.</param>
        /// <returns><c>true</c> if the response data could be deserialized into the specified type. Otherwise <c>false</c>.</returns>
        protected Boolean TrySendRequestAndGetObject<T>(DuplexWebSocketRequest request, out T value)
        {
            // Stays default when no response arrives, because the null-conditional call below
            // never assigns it.
            value = default;

            // False when no response arrives; a response marked Failed is still parsed if its data
            // converts.
            return this.SendRequest(request)?.TryGetDataAsObject<T>(out value) ?? false;
        }

        protected void SendEvent(DuplexWebSocketEvent @event)
        {
            // Silently dropped when no event callback is set; there is no result to report
            // delivery.
            this._sendEventCallback?.Invoke(@event);
        }

        protected void SendEvent(String eventName, Object data)
        {
            // A null client id is passed on, so the event carries no target client.
            this.SendEvent(null, eventName, data);
        }

        protected void SendEvent(String clientId, String eventName, Object data)
        {
            DuplexWebSocketEvent @event = new DuplexWebSocketEvent(clientId, eventName, data);

            this.SendEvent(@event);
        }

        /// <summary>
        /// Default does nothing and reports success; derived handlers override to add setup.
        /// </summary>
        public virtual Boolean Start()
        {
            return true;
        }

        public virtual Boolean Stop()
        {
            return true;
        }

        /// <summary>
        /// Checks if the remote end of the <c>DuplexWebSocket</c> connection is alive.
        /// </summary>
        /// <returns><c>true</c> if the remote end of the connection is alive. Otherwise <c>false</c>.</returns>
        public Boolean Ping() => this._pingCallback?.Invoke() ?? false;
    }

    /// <summary>
    /// Event arguments for events containing a <c>DuplexWebSocketEvent</c>.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class DuplexWebSocketEventEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the request and response arguments, the event can be replaced by handlers after
        /// construction.
        /// </summary>
        private DuplexWebSocketEvent _event;

        public DuplexWebSocketEvent Event
        {
            get => this._event;
            set => this._event = value;
        }

        public DuplexWebSocketEventEventArgs(DuplexWebSocketEvent @event)
        {
            this.Event = @event;
        }
    }

    /// <summary>
    /// Event arguments for events containing a <c>DuplexWebSocketRequest</c>.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class DuplexWebSocketRequestEventArgs : EventArgs
    {
        private readonly DuplexWebSocketRequest _request;

        public DuplexWebSocketRequest Request
        {
            get => this._request;
        }

        public DuplexWebSocketRequestEventArgs(DuplexWebSocketRequest request)
        {
            this._request = request;
        }
    }

    /// <summary>
    /// Event arguments for events containing a <c>DuplexWebSocketResponse</c>.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class DuplexWebSocketResponseEventArgs : EventArgs
    {
        private readonly DuplexWebSocketResponse _response;

        public DuplexWebSocketResponse Response
        {
            get => this._response;
        }

        public DuplexWebSocketResponseEventArgs(DuplexWebSocketResponse response)
        {
            this._response = response;
        }
    }
}
