namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Delegate for a blocking send. It returns true on success and sets response to the reply, or
    /// to null when there is none.
    /// </summary>
    internal delegate Boolean SendAndReceiveCallback(ZalbevanMessageRequest request, out ZalbevanMessageResponse response);

    /// <summary>
    /// Base for channel handlers. Subclasses override the On* and Try* hooks. The host calls Start
    /// and Stop and forwards connection and message notifications.
    /// </summary>
    public abstract class ZalbevanMessageHandler
    {
        // Fields ==========================================================

        private readonly DictionaryNoCase<String> _clients;

        private int   _messageTimeout;
        private String _channel;
        private bool  _isEnabled;

        private Func<ZalbevanMessageBase, Boolean> _onSendCallback;
        private SendAndReceiveCallback _onSendAndReceiveCallback;

        // Properties ======================================================

        public Int32 MessageTimeout
        {
            get { return this._messageTimeout;  }
            protected set { this._messageTimeout = value; }
        }

        public String ChannelName
        {
            get { return this._channel;  }
            protected set { this._channel = value; }
        }

        public Boolean IsEnabled
        {
            get { return this._isEnabled;  }
            protected set { this._isEnabled = value; }
        }

        // Constructor =====================================================

        public ZalbevanMessageHandler()
        {
            // Initialize fields
            this._clients    = new DictionaryNoCase<String>();
            // The default timeout is 5000 and derived classes may change it. Nothing in this class
            // reads it, so its unit and use are decided by callers.
            this._messageTimeout = 5_000;
            // A new handler is enabled, but it cannot actually deliver anything until Start has
            // supplied the callbacks.
            this._isEnabled      = true;
        }

        // Plugin start and stop callbacks =================================

        internal Boolean Start(String channelName, Func<ZalbevanMessageBase, bool> onSendCallback, SendAndReceiveCallback onSendAndReceiveCallback)
        {
            // The name and both callbacks are validated before OnStart runs. An invalid argument
            // throws and leaves the handler's earlier state as it was.
            this.ChannelName                 = channelName.CheckNullOrEmptyArgument(nameof(channelName));
            this._onSendCallback          = onSendCallback.CheckNullArgument(nameof(onSendCallback));
            this._onSendAndReceiveCallback = onSendAndReceiveCallback.CheckNullArgument(nameof(onSendAndReceiveCallback));

            // The return value of OnStart becomes the result of Start.
            return this.OnStart();
        }

        internal Boolean Stop()
        {
            // OnStop runs while the channel name and callbacks are still set, so an override can
            // still send a final message. Once the fields are cleared, sends return false.
            var result = this.OnStop();

            this.ChannelName                 = null;
            this._onSendCallback          = null;
            this._onSendAndReceiveCallback = null;

            // The result of OnStop is returned only after the fields have been cleared, so the
            // handler is reset even when OnStop reports failure.
            return result;
        }

        protected virtual Boolean OnStart() => true;

        protected virtual Boolean OnStop() => true;

        // Client connections handling =====================================

        /// <summary>Notify handler that plugin client connected.</summary>
        public void ClientConnected(String clientId)
        {
            // Connection notifications are traced before the hook runs. Nothing here records the
            // client, so type registration is up to subclasses through SetClientType.
            Tracer.Trace($"Client connected event: {clientId}");

            this.OnClientConnected(clientId);
        }

        /// <summary>Notify handler that plugin client disconnected.</summary>
        public void ClientDisconnected(String clientId)
        {
            Tracer.Trace($"Client disconnected event: {clientId}");

            this.OnClientDisconnected(clientId);
        }

        protected virtual void OnClientConnected(String clientId)
        {
        }

        protected virtual void OnClientDisconnected(String clientId)
        {
        }

        // Service communication methods ===================================

        /// <summary>Get client type for client identifier.</summary>
        public String GetClientType(String clientId) =>
            this._clients.TryGetValue(clientId, out var result) ? result : null;

        /// <summary>Set client type for client identifier.</summary>
        protected String SetClientType(String clientId, String clientType) => 
            this._clients[clientId] = clientType;

        // Incoming message callbacks ======================================

        /// <summary>Notify handler that request message was received.  Called before AK Server passes message to Zalbevan (developer).</summary>
        public Boolean TryPreProcessRequestMessage(ZalbevanMessageRequest request, out Object response) =>
            this.TryPreProcessRequest(request, out response);

        /// <summary>Notify handler that request message was received.  Called before AK Server passes message to Zalbevan (developer).</summary>
        protected virtual Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            // The default hook declines the message. Returning false with a null response leaves
            // the request to normal processing.
            response = null;
            return false;
        }

        /// <summary>Notify handler that request message was received.  Called before AK Application receives the message.  Last notification before encryption.</summary>
        public Boolean TryPostProcessRequestMessage(ZalbevanMessageRequest request, out Object response) =>
            this.TryPostProcessRequest(request, out response);

        /// <summary>Notify handler that request message was received.  Called before AK Application receives the message.  Last notification before encryption.</summary>
        protected virtual Boolean TryPostProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        /// <summary>Notify handler that response message was received.  Called before AK Server passes the response to Zalbevan (developer) and encryption.  Last notification before encryption, use just for message tracing.</summary>
        public Boolean TryPostProcessResponseMessage(ZalbevanMessageResponse response) =>
            this.TryPostPreprocessResponse(response);

        /// <summary>Notify handler that response message was received.  Called before AK Server passes the response to Zalbevan (developer) and encryption.  Last notification before encryption, use just for message tracing.</summary>
        protected virtual Boolean TryPostPreprocessResponse(ZalbevanMessageResponse response)
        {
            // A false result means the hook did not handle the response. Overrides decide what
            // true means to the host.
            return false;
        }

        /// <summary>Notify handler that event message was received.  Called before AK Server passes the message to Zalbevan (developer).</summary>
        public Boolean TryPreProcessEventMessage(ZalbevanMessageEvent @event) =>
            this.TryPreProcessEvent(@event);

        /// <summary>Notify handler that event message was received.  Called before AK Server passes the message to Zalbevan (developer).</summary>
        protected virtual Boolean TryPreProcessEvent(ZalbevanMessageEvent @event)
        {
            return false;
        }

        /// <summary>Notify handler that request message was received.  Called before AK Application receives the message.  Last notification before encryption.</summary>
        public Boolean TryPostProcessEventMessage(ZalbevanMessageEvent @event) =>
            this.TryPostProcessEvent(@event);

        /// <summary>Notify handler that request message was received.  Called before AK Application receives the message.  Last notification before encryption.</summary>
        protected virtual Boolean TryPostProcessEvent(ZalbevanMessageEvent @event)
        {
            return false;
        }

        // Outgoing message send methods ===================================

        /// <summary>Send request message to registered clients with no response expectation.</summary>
        protected Boolean SendMessage(String name) =>
            this.Send(new ZalbevanMessageRequest(name));

        /// <summary>Send request message to registered clients with no response expectation.</summary>
        protected Boolean SendMessage(ZalbevanMessageRequest request) =>
            this.Send(request);

        /// <summary>Send request message to registered clients and wait synchronously for the response from one of them.</summary>
        protected Boolean SendAndReceiveMessage(ZalbevanMessageRequest request, out ZalbevanMessageResponse response) =>
            this.SendAndReceive(request, out response);

        /// <summary>Send event message to registered clients.</summary>
        protected void SendEvent(String eventName) =>
            this.SendEvent(eventName, null);

        /// <summary>Send event message to registered clients.</summary>
        protected void SendEvent(String eventName, Object data) =>
            this.Send(new ZalbevanMessageEvent(eventName, data));

        /// <summary>Send event message to registered clients.</summary>
        protected void SendEvent(ZalbevanMessageEvent @event) =>
            this.Send(@event);

        /// <summary>Send event message to one specific plugin client.</summary>
        protected void SendClientEvent(String clientId, String eventName) =>
            this.SendClientEvent(clientId, eventName, null);

        /// <summary>Send event message to one specific plugin client.</summary>
        protected void SendClientEvent(String clientId, String eventName, Object data) =>
            this.Send(new ZalbevanMessageEvent(clientId, eventName, data));

        // Private helper methods ==========================================

        /// <summary>Send message or event message to registered clients.</summary>
        protected Boolean Send(ZalbevanMessageBase message)
        {
            // The enabled check runs before the null check, so a null message on a disabled
            // handler throws from CanSendMessage when it reads message.Id, not from
            // CheckNullArgument.
            if (!this.CanSendMessage(message))
            {
                return false;
            }

            message.CheckNullArgument(nameof(message));

            // Every outgoing message is stamped with this handler's channel, whatever channel it
            // carried before. After Stop this is null.
            message.ChannelName = this.ChannelName;

            Tracer.Trace($"Send request on channel {message.ChannelName}: ID={message.Id}, name={message.Name}");

            // The callback is only set between Start and Stop. Outside that window the send is
            // dropped silently and reported as false, with no warning logged.
            if (this._onSendCallback is {} onSendCallback)
            {
                // The result reflects the callback's report, such as delivery to clients, not any
                // reply from them.
                return onSendCallback(message);
            }

            return false;
        }

        private Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            // The out value must be assigned on every path, so it starts as null. Callers get null
            // whenever the send is refused or no callback is set.
            response = null;

            if (!this.CanSendMessage(request))
            {
                return false;
            }

            request.CheckNullArgument(nameof(request));

            request.ChannelName = this.ChannelName;

            Tracer.Trace($"Send and receive request on channel {request.ChannelName}: ID={request.Id}, name={request.Name}");

            // The callback alone fills response. This method never sets it after the initial null.
            if (this._onSendAndReceiveCallback is {} onSendAndReceiveCallback) 
            {
                return onSendAndReceiveCallback(request, out response);
            }

            return false;
        }

        private Boolean CanSendMessage(ZalbevanMessageBase message)
        {
            // This is the only gate on outgoing traffic. Incoming hooks and client tracking keep
            // working while the handler is disabled.
            if (this.IsEnabled)
            {
                return true;
            }

            Tracer.Warning($"Handler is not enabled, message ID={message.Id}, name={message.Name} will be not sent");

            return false;
        }
    }
}
