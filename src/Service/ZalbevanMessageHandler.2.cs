/*
 * Base class for a message channel. The host calls Start with a channel name and two send
 * delegates, which Start stores before calling OnStart. Stop calls OnStop and then clears them.
 * Subclasses send requests and events through Send and SendAndReceive, which refuse while
 * disabled, stamp the channel name on the message and pass it to the stored delegate. The public
 * Try* and client-notification methods forward to protected virtual hooks whose defaults do
 * nothing or report false.
 */
using System;

namespace Zalbevan.Service
{
    public abstract class ZalbevanMessageHandler
    {
        private readonly DictionaryNoCase<String> _clientIdClientType = new DictionaryNoCase<String>();

        /// <summary>
        /// Defaults to 500 and can only be changed by a subclass through the protected setter.
        /// </summary>
        private Int32 _messageTimeout = 500;

        private String _channelName;

        /// <summary>
        /// Starts true; while false, CanSendMessage makes every Send and SendAndReceive call return
        /// false without calling a delegate.
        /// </summary>
        private Boolean _isEnabled = true;

        /// <summary>
        /// Set by Start and cleared by Stop, so after Stop every Send returns false.
        /// </summary>
        private MessageHandler _sendMessageMethod;

        private RequestHandler _sendAndReceiveMessageMethod;

        public Int32 MessageTimeout
        {
            get => this._messageTimeout;
            protected set => this._messageTimeout = value;
        }

        public String ChannelName
        {
            get => this._channelName;
            protected set => this._channelName = value;
        }

        public Boolean IsEnabled
        {
            get => this._isEnabled;
            protected set => this._isEnabled = value;
        }

        /// <summary>
        /// Arguments are checked and stored before OnStart runs, so an OnStart override can already
        /// send on the named channel.
        /// </summary>
        internal Boolean Start(String name, MessageHandler sendMessageMethod, RequestHandler sendAndReceiveMessageMethod)
        {
            this.ChannelName = name.CheckNullOrEmptyArgument(nameof(name));
            this._sendMessageMethod = sendMessageMethod.CheckNullArgument(nameof(sendMessageMethod));
            this._sendAndReceiveMessageMethod = sendAndReceiveMessageMethod.CheckNullArgument(nameof(sendAndReceiveMessageMethod));

            return this.OnStart();
        }

        internal Boolean Stop()
        {
            // OnStop runs before the name and delegates are cleared, so an override can still send
            // final messages.
            var result = this.OnStop();

            this.ChannelName = null;
            this._sendMessageMethod = null;
            this._sendAndReceiveMessageMethod = null;

            return result;
        }

        protected virtual Boolean OnStart() => true;

        protected virtual Boolean OnStop() => true;

        public void ClientConnected(String clientId)
        {
            Tracer.Trace($"Client connected with client id {clientId}");

            this.OnClientConnected(clientId);
        }

        public void ClientDisconnected(String clientId)
        {
            Tracer.Trace($"Client disconnected with client id {clientId}");

            this.OnClientDisconnected(clientId);
        }

        protected virtual void OnClientConnected(String clientId)
        {
        }

        protected virtual void OnClientDisconnected(String clientId)
        {
        }

        /// <summary>
        /// An unknown client id yields null rather than an exception.
        /// </summary>
        public String GetClientType(String clientId) => this._clientIdClientType.TryGetValue(clientId, out var clientType) ? clientType : null;

        /// <summary>
        /// Indexer assignment adds a new entry or overwrites an existing one, and the assigned type
        /// is returned.
        /// </summary>
        protected String SetClientType(String clientId, String clientType) => this._clientIdClientType[clientId] = clientType;

        /// <summary>
        /// In the Try* hooks, true means the handler dealt with the message; the base defaults
        /// report false with a null response.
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

        protected virtual Boolean TryPostPreprocessResponse(ZalbevanMessageResponse response) => false;

        public Boolean TryPreProcessEventMessage(ZalbevanMessageEvent @event) => this.TryPreProcessEvent(@event);

        protected virtual Boolean TryPreProcessEvent(ZalbevanMessageEvent @event) => false;

        public Boolean TryPostProcessEventMessage(ZalbevanMessageEvent @event) => this.TryPostProcessEvent(@event);

        protected virtual Boolean TryPostProcessEvent(ZalbevanMessageEvent @event) => false;

        /// <summary>
        /// Builds a request carrying only the name.
        /// </summary>
        protected Boolean SendMessage(String name) => this.Send(new ZalbevanMessageRequest(name));

        protected Boolean SendMessage(ZalbevanMessageRequest request) => this.Send(request);

        protected Boolean SendAndReceiveMessage(ZalbevanMessageRequest request, out ZalbevanMessageResponse response) => this.SendAndReceive(request, out response);

        /// <summary>
        /// Sends the event with null data.
        /// </summary>
        protected void SendEvent(String eventName) => this.SendEvent(eventName, null);

        protected void SendEvent(String eventName, Object data) => this.Send(new ZalbevanMessageEvent(eventName, data));

        protected void SendEvent(ZalbevanMessageEvent @event) => this.Send(@event);

        protected void SendClientEvent(String clientId, String eventName) => this.SendClientEvent(clientId, eventName, null);

        /// <summary>
        /// Unlike SendEvent, this overload also passes a client id into the event.
        /// </summary>
        protected void SendClientEvent(String clientId, String eventName, Object data) => this.Send(new ZalbevanMessageEvent(clientId, eventName, data));

        /// <summary>
        /// Returns false when the channel is disabled or stopped, and otherwise the delegate's
        /// result.
        /// </summary>
        protected Boolean Send(ZalbevanMessageBase message)
        {
            if (!this.CanSendMessage(message))
            {
                return false;
            }

            message.CheckNullArgument(nameof(message));

            // Overwrites any channel name already on the message with this handler's name.
            message.ChannelName = this.ChannelName;

            Tracer.Trace($"Channel \"{message.ChannelName}\": sending message (Id:{message.Id}) with name \"{message.Name}\".");

            // Reading the field once into a local means the null check and the call use the same
            // delegate, even if Stop clears the field in between.
            var sendMessageMethod = this._sendMessageMethod;
            if (sendMessageMethod == null)
            {
                return false;
            }

            return sendMessageMethod(message);
        }

        /// <summary>
        /// The response is set to null first, so it is null on every early false return.
        /// </summary>
        private Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            response = null;

            if (!this.CanSendMessage(request))
            {
                return false;
            }

            request.CheckNullArgument(nameof(request));

            request.ChannelName = this.ChannelName;

            Tracer.Trace($"Channel \"{request.ChannelName}\": sending request (Id:{request.Id}) with name \"{request.Name}\".");

            var sendAndReceiveMessageMethod = this._sendAndReceiveMessageMethod;
            if (sendAndReceiveMessageMethod == null)
            {
                return false;
            }

            // The delegate fills in the response and supplies the result.
            return sendAndReceiveMessageMethod(request, out response);
        }

        /// <summary>
        /// A single gate shared by both send paths; refusals are logged as warnings.
        /// </summary>
        private Boolean CanSendMessage(ZalbevanMessageBase message)
        {
            if (!this.IsEnabled)
            {
                Tracer.Warning($"Skipping sending message (Id:{message.Id}) with name \"{message.Name}\" because the channel is not currently enabled");

                return false;
            }

            return true;
        }
    }
}
