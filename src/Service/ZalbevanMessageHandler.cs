/*
 * Base class for message handlers: the hosting service calls Start with a channel name and two
 * send callbacks, then routes client connects, disconnects and request, response and event hooks
 * through virtual methods that derived handlers override. Outgoing requests and events are stamped
 * with the stored channel name and passed to those callbacks. Sending works only while IsEnabled
 * is true and only between Start and Stop. After Stop the callbacks are null, so every send
 * returns false.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.CompilerServices;

    public abstract class ZalbevanMessageHandler
    {
        private readonly DictionaryNoCase<String> _clientTypes;

        private Int32 _messageTimeout;

        private String _channelName;

        private Boolean _isEnabled;

        private MessageSendDelegate _sendMessageDelegate;

        private MessageSendAndReceiveDelegate _sendAndReceiveMessageDelegate;

        public Int32 MessageTimeout { get => this._messageTimeout; protected set => this._messageTimeout = value; }

        public String ChannelName { get => this._channelName; protected set => this._channelName = value; }

        public Boolean IsEnabled { get => this._isEnabled; protected set => this._isEnabled = value; }

        public ZalbevanMessageHandler()
        {
            this._clientTypes = new DictionaryNoCase<String>();
            // 1000 * 10 gives a default of 10000; derived classes can change it through the
            // protected setter.
            this._messageTimeout = 1000 * 10;
            this._isEnabled = true;
        }

        /// <summary>
        /// Channel and callbacks are stored before OnStart runs, so an override can already send.
        /// The overall result is OnStart's result.
        /// </summary>
        internal Boolean Start(String channelName, MessageSendDelegate sendMessageDelegate, MessageSendAndReceiveDelegate sendAndReceiveMessageDelegate)
        {
            this.ChannelName = channelName.CheckNullOrEmptyArgument(nameof(channelName));
            this._sendMessageDelegate = sendMessageDelegate.CheckNullArgument(nameof(sendMessageDelegate));
            this._sendAndReceiveMessageDelegate = sendAndReceiveMessageDelegate.CheckNullArgument(nameof(sendAndReceiveMessageDelegate));
            return this.OnStart();
        }

        /// <summary>
        /// OnStop runs first, while the channel name and callbacks are still set, so an override
        /// can still send a final message before they are cleared.
        /// </summary>
        internal Boolean Stop()
        {
            var result = this.OnStop();
            this.ChannelName = null;
            this._sendMessageDelegate = null;
            this._sendAndReceiveMessageDelegate = null;
            return result;
        }

        protected virtual Boolean OnStart() => true;

        protected virtual Boolean OnStop() => true;

        public void ClientConnected(String clientId)
        {
            Tracer.Trace("ZalbevanMessageHandler.ClientConnected: " + clientId);
            this.OnClientConnected(clientId);
        }

        public void ClientDisconnected(String clientId)
        {
            Tracer.Trace("ZalbevanMessageHandler.ClientDisconnected: " + clientId);
            this.OnClientDisconnected(clientId);
        }

        protected virtual void OnClientConnected(String clientId)
        {
        }

        protected virtual void OnClientDisconnected(String clientId)
        {
        }

        /// <summary>
        /// Returns null for a client id that was never given a type.
        /// </summary>
        public String GetClientType(String clientId) => this._clientTypes.TryGetValue(clientId, out var clientType) ? clientType : null;

        /// <summary>
        /// Overwrites any earlier type for the same id and returns the value just assigned.
        /// </summary>
        protected String SetClientType(String clientId, String clientType) => this._clientTypes[clientId] = clientType;

        /// <summary>
        /// Each public Try method forwards to a protected virtual hook. The default hooks return
        /// false, and the out variants also yield a null response.
        /// </summary>
        public Boolean TryPreProcessRequestMessage(ZalbevanMessageRequest request, out Object response) => this.TryPreProcessRequest(request, out response);

        protected virtual Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        public Boolean TryPostProcessRequestMessage(ZalbevanMessageRequest request, out Object response) => this.TryPostProcessRequest(request, out response);

        protected virtual Boolean TryPostProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            return false;
        }

        public Boolean TryPostProcessResponseMessage(ZalbevanMessageResponse response) => this.TryPostPreprocessResponse(response);

        /// <summary>
        /// The public method is TryPostProcessResponseMessage, but the hook it forwards to is
        /// TryPostPreprocessResponse; an override must use that exact name.
        /// </summary>
        protected virtual Boolean TryPostPreprocessResponse(ZalbevanMessageResponse response) => false;

        public Boolean TryPreProcessEventMessage(ZalbevanMessageEvent @event) => this.TryPreProcessEvent(@event);

        protected virtual Boolean TryPreProcessEvent(ZalbevanMessageEvent @event) => false;

        public Boolean TryPostProcessEventMessage(ZalbevanMessageEvent @event) => this.TryPostProcessEvent(@event);

        protected virtual Boolean TryPostProcessEvent(ZalbevanMessageEvent @event) => false;

        protected Boolean SendMessage(String name) => this.Send(new ZalbevanMessageRequest(name));

        protected Boolean SendMessage(ZalbevanMessageRequest request) => this.Send(request);

        protected Boolean SendAndReceiveMessage(ZalbevanMessageRequest request, out ZalbevanMessageResponse response) => this.SendAndReceive(request, out response);

        /// <summary>
        /// The SendEvent and SendClientEvent overloads discard Send's result, so their callers
        /// cannot tell whether the event went out.
        /// </summary>
        protected void SendEvent(String eventName) => this.SendEvent(eventName, null);

        protected void SendEvent(String eventName, Object data) => this.Send(new ZalbevanMessageEvent(eventName, data));

        protected void SendEvent(ZalbevanMessageEvent @event) => this.Send(@event);

        protected void SendClientEvent(String clientId, String eventName) => this.SendClientEvent(clientId, eventName, null);

        /// <summary>
        /// Passes clientId into the event constructor, unlike SendEvent, which uses the constructor
        /// without a client id.
        /// </summary>
        protected void SendClientEvent(String clientId, String eventName, Object data) => this.Send(new ZalbevanMessageEvent(clientId, eventName, data));

        protected Boolean Send(ZalbevanMessageBase message)
        {
            if (!this.CanSendMessage(message))
            {
                return false;
            }

            message.CheckNullArgument(nameof(message));
            // Writes the channel name onto the caller's message object, replacing any value it
            // already had.
            message.ChannelName = this.ChannelName;

            Tracer.Trace($"ZalbevanMessageHandler.Send: {message.ChannelName}:{message.Name}:{message.Id}");
            // When Start has not run or Stop has cleared the callback, the null-conditional call
            // yields null and the method returns false.
            return this._sendMessageDelegate?.Invoke(message) ?? false;
        }

        private Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            // Assigned first so the out parameter is null on every false return, including the
            // disabled path.
            response = null;

            if (!this.CanSendMessage(request))
            {
                return false;
            }

            request.CheckNullArgument(nameof(request));
            request.ChannelName = this.ChannelName;

            Tracer.Trace($"ZalbevanMessageHandler.SendAndReceive: {request.ChannelName}:{request.Name}:{request.Id}");
            return this._sendAndReceiveMessageDelegate?.Invoke(request, out response) ?? false;
        }

        /// <summary>
        /// The only check is IsEnabled, which derived classes toggle through its protected setter.
        /// A refused send is logged as a warning rather than thrown.
        /// </summary>
        private Boolean CanSendMessage(ZalbevanMessageBase message)
        {
            if (!this.IsEnabled)
            {
                Tracer.Warning($"ZalbevanMessageHandler.CanSendMessage: Not Enabled: {message.Name}:{message.Id}");
                return false;
            }

            return true;
        }
    }
}
