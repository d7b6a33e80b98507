/*
 * Links this side to a remote peer over a web socket, carrying requests, one-way events and
 * responses as JSON messages in both directions. Outgoing requests get an id from a shared
 * counter, and a wait handle for that id is stored so the receive path can wake the sender once
 * the matching response is stored. Incoming requests and events are matched by name to a public
 * method on the message handler and run from a delegate. Handler failures come back as error
 * responses, but only when the failed message was a request. Start must run before messages flow;
 * Stop or Dispose sets the shared disposed handle, which ends every pending wait.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    public abstract partial class DuplexWebSocketBase : IDisposable
    {
        /// <summary>
        /// Both supplies the methods that incoming requests and events are routed to and, through
        /// IsEnabled, decides whether anything is sent or received at all.
        /// </summary>
        private readonly DuplexWebSocketMessageHandler _messageHandler;

        /// <summary>
        /// Only changed by Interlocked.Increment, so the first request gets id 1 and a local
        /// request never uses id 0; Receive and ReceiveResponse rely on that.
        /// </summary>
        private int _requestId;

        /// <summary>
        /// Responses are stored here by request id before the request's wait handle is set, so the
        /// waiting sender can always take its response out.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, DuplexWebSocketResponse> _responses = new ConcurrentDictionary<Int32, DuplexWebSocketResponse>();
        /// <summary>
        /// Holds a wait handle per request that is still waiting. Receive also checks it to
        /// classify messages that carry no message type.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, EventWaitHandle> _waitHandles = new ConcurrentDictionary<Int32, EventWaitHandle>();
        /// <summary>
        /// Manual reset, so once set it stays signalled and every SendAndReceive wait returns at
        /// index 0 until Start resets it.
        /// </summary>
        private readonly EventWaitHandle _disposedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private Boolean _isDisposed;

        public abstract Boolean IsConnected { get; }

        public DuplexWebSocketBase(DuplexWebSocketMessageHandler messageHandler)
        {
            this._messageHandler = messageHandler.CheckNullArgument(nameof(messageHandler));
        }

        protected void Start()
        {
            // Gives the handler delegates to send requests, events and pings through this class,
            // then clears the disposed signal so new waits can block.
            _messageHandler.SetCallbacks(this.SendRequest, this.SendEvent, this.Ping);
            _disposedEvent.Reset();
        }

        protected void Stop()
        {
            // Set before the callbacks are cleared, so requests already waiting are released.
            _disposedEvent.Set();
            _messageHandler.SetCallbacks(null, null, null);
        }

        /// <summary>
        /// Implement this method to write a message to disk.
        /// </summary>
        protected virtual void WriteMessageToFile(Int32 messageId, String messageName, String message, Boolean isIncoming)
        {
        }

        /// <summary>
        /// Returns true only when the handler is enabled, serialization succeeds and Send reports
        /// success. Only then is the outgoing message passed to WriteMessageToFile.
        /// </summary>
        private Boolean SendMessage(DuplexWebSocketMessageBase message)
        {
            if (!_messageHandler.IsEnabled)
            {
                Tracer.Warning($"Message {message.Id} {message.Name} will not be sent because a debug session is not active");
                return false;
            }
            if (JsonHelpers.TrySerializeAnyObject(message, out var messageStr) && this.Send(message.ClientId, messageStr))
            {
                WriteMessageToFile(message.Id, message.Name, messageStr, false);
                Tracer.Verbose($"Sent message {message.Id} {message.Name}");
                return true;
            }
            Tracer.Warning($"Message {message.Id} {message.Name} cannot be sent");
            return false;
        }

        /// <summary>
        /// Blocks the calling thread until the response arrives, the timeout passes or the disposed
        /// handle is set. Every failure path leaves response null and returns false.
        /// </summary>
        public Boolean SendAndReceive(DuplexWebSocketRequest request, out DuplexWebSocketResponse response)
        {
            response = null;
            if (!_messageHandler.IsEnabled)
            {
                Tracer.Warning($"Request {request.Name} will not be sent because a debug session is not active");
                return false;
            }

            // The id is taken before the try block, so the finally clause can always remove the
            // entry registered under it.
            var id = Interlocked.Increment(ref _requestId);
            Tracer.Verbose($"Sending a request {id}");

            try
            {
                using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    try
                    {
                        // Registered before the request is sent, so a response that arrives at
                        // once still finds its wait handle.
                        _waitHandles.TryAdd(id, eventWaitHandle);
                        
                        // --> Send the Request

                        request.Id = id;
                        // A failed send returns through the finally clause, which removes the
                        // handle that will never be set.
                        if (!SendMessage(request))
                        {
                            return false;
                        }
                        // Wait for the Response
                        var waitHandleIndex = EventWaitHandle
                            .WaitAny(new WaitHandle[] { _disposedEvent, eventWaitHandle }, request.Timeout<0 ? _messageHandler.MessageTimeout : request.Timeout);
                        if (waitHandleIndex==0)
                        {
                            Tracer.Warning($"Disposing {id}");
                            return false;
                        }
                        if (waitHandleIndex==WaitHandle.WaitTimeout)
                        {
                            Tracer.Warning($"Request {id} timed out");
                            return false;
                        }
                        // ReceiveResponse stores the response before it sets the handle, so this
                        // fails only if no response was stored under this id.
                        if (!_responses.TryRemove(id, out response))
                        {
                            Tracer.Warning($"Response to request {id} was not received");
                            return false;
                        }
                        Tracer.Verbose($"Received response {id}");
                        return true;
                    }
                    finally
                    {
                        // Runs before the using block disposes the handle. A response that arrives
                        // later then finds no entry and is only logged as late.
                        _waitHandles.TryRemove(id, out var _);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Request failed unexpectedly");
            }
            return false;
        }

        /// <summary>
        /// Collapses every failure to null for the handler's request callback.
        /// </summary>
        private DuplexWebSocketResponse SendRequest(DuplexWebSocketRequest request)
            => this.SendAndReceive(request, out var response) ? response : null;

        /// <summary>
        /// The send result is ignored, because an event has no reply.
        /// </summary>
        private void SendEvent(DuplexWebSocketEvent ev)
        {
            this.SendMessage(ev);
        }

        //
        // Receive a message - route it to a response or to the message hadler
        //
        protected void Receive(String clientId, String json)
        {
            try
            {
                if (!_messageHandler.IsEnabled)
                {
                    Tracer.Warning("WebSocket message will not be received because a debug session is not active");
                    return;
                }
                if (!JsonHelpers.TryDeserializeAnyObject(json, out DuplexWebSocketMessage baseMessage))
                {
                    Tracer.Warning($"IoTester.Receive() could not parse a message");
                    return;
                }
                Tracer.Verbose($"Received messages type {baseMessage.MessageType} id {baseMessage.Id} name {baseMessage.Name}");
                this.WriteMessageToFile(baseMessage.Id, baseMessage.Name, json, true);

                // The declared message type picks the route. Messages without a type are
                // classified in the None branch.
                switch (baseMessage.MessageType)
                {
                    case DuplexWebSocketMessageType.Request:
                        ReceiveRequest(clientId, json);
                        break;
                    case DuplexWebSocketMessageType.Event:
                        ReceiveEvent(clientId, json);
                        break;
                    case DuplexWebSocketMessageType.Response:
                        ReceiveResponse(clientId, json);
                        break;
                    case DuplexWebSocketMessageType.None:
                        // Ids start at 1, so id 0 can't be a pending request and is treated as an
                        // event. A nonzero id that matches a waiting request counts as its
                        // response, and any other id is handled as an incoming request.
                        if (baseMessage.Id==0)
                        {
                            Tracer.Verbose($"No message type for message 0, so this is an Event");
                            ReceiveEvent(clientId, json);
                        }
                        else if (_waitHandles.ContainsKey(baseMessage.Id))
                        {
                            Tracer.Verbose($"No message type for message {baseMessage.Id} and a request with this id exists, so this is a response");
                            ReceiveResponse(clientId, json);
                        }
                        else
                        {
                            Tracer.Verbose($"No message type for message {baseMessage.Id} and no request with this id exists, dispatching to a Request handler");
                            ReceiveRequest(clientId, json);
                        }
                        break;
                    default:
                        Tracer.Error($"IoTester.Receive() received unknown message type {baseMessage.MessageType}");
                        break;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "IoTester.Receive() error");
            }
        }

        private void ReceiveRequest(String clientId, String json)
        {
            if (!TryDeserializeMessage<DuplexWebSocketRequest>(json, out var request))
            {
                return;
            }
            request.ClientId = clientId;
            // Request handlers must take exactly one DuplexWebSocketRequest and return Object. On
            // a miss, FindMethodInfo has already sent an unsupported-operation error.
            if (!FindMethodInfo(request, typeof(DuplexWebSocketRequest), typeof(Object), out var methodInfo))
            {
                return;
            }
            Helpers.StartNewTask(() =>
            {
                try
                {
                    // The request is handed to the chosen method on the handler instance. Any
                    // exception thrown there is wrapped by MethodInfo.Invoke in a
                    // TargetInvocationException, which SendError unwraps.
                    var result = methodInfo.Invoke(_messageHandler, new Object[] { request });
                    // A null result, or a boxed false, counts as failure and gets the generic
                    // "Request failed" reply instead of a response with a result.
                    if (result == null || (result is Boolean success && !success))
                    {
                        Tracer.Error($"ReceiveRequest failed Id={request.Id} name={request.Name}");
                        this.SendError(request);
                        return;
                    }
                    var response = new DuplexWebSocketResponse(request, result);
                    this.SendMessage(response);  // Send the response
                }
                catch (Exception e)
                {
                    Tracer.Error(e, $"ReceiveRequest failed Id={request.Id} name={request.Name}");
                    this.SendError(request, e);
                }
            });
        }

        private void ReceiveEvent(String clientId, String json)
        {
            if (!TryDeserializeMessage<DuplexWebSocketEvent>(json, out var ev))
            {
                return;
            }
            ev.ClientId = clientId;
            // Event handlers must take one DuplexWebSocketEvent and return void.
            if (!FindMethodInfo(ev, typeof(DuplexWebSocketEvent), typeof(void), out var methodInfo))
            {
                return;
            }
            Helpers.StartNewTask(() =>
            {
                try
                {
                    methodInfo.Invoke(_messageHandler, new Object[] { ev });
                }
                catch (Exception e)
                {
                    Tracer.Error(e, $"ReceiveEvent failed Id={ev.Id} name={ev.Name}");
                    // SendError sends nothing back for an event, so this failure is only logged.
                    this.SendError(ev, e);
                }
            });
        }

        void ReceiveResponse(String clientId, String json)
        {
            if (!this.TryDeserializeMessage<DuplexWebSocketResponse>(json, out var response))
            {
                return;
            }
            response.ClientId = clientId;
            var id = response.Id;
            // No request ever gets id 0, so such a response can't match anything. The error reply
            // goes out only if this message's MessageType reads as Request, otherwise it is just
            // logged.
            if (id == 0)
            {
                this.SendError(response, "JSON message Id not specified", ZalbevanErrorCodes.InvalidArgument);   // check for fields that are supposed to be sent
                return;
            }
            // Removing the handle here means a duplicate response for the same id finds nothing
            // and is only logged. The response is stored before Set, so the woken sender can read
            // it.
            if (this._waitHandles.TryRemove(id, out var eventWaitHandle))
            {
                this._responses.TryAdd(id, response);
                eventWaitHandle.Set();
            }
            else
            {
                Tracer.Warning($"Response received for a request that is no longer waiting: {id}");
            }
        }

        private Boolean TryDeserializeMessage<T>(String jsonText, out T message) where T : DuplexWebSocketMessageBase
        {
            if (JsonHelpers.TryDeserializeAnyObject(jsonText, out message))
            {
                return true;
            }
            // The request passed is null, so this error is only logged and never sent.
            this.SendError(null, "JSON message could not be deserialized. Specify protocol version 1.1", ZalbevanErrorCodes.InvalidFormat);
            return false;
        }

        private Boolean FindMethodInfo(DuplexWebSocketMessageBase model, Type parameterType, Type returnType, out MethodInfo method)
        {
            //  Find the handler method
            var callbackType = this._messageHandler.GetType();
            // Only public instance methods on the handler's runtime type are candidates. The name
            // test uses EqualsNoCase, while parameter and return types must match exactly, so a
            // method that takes a derived type is never chosen.
            var methods = callbackType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            method = methods.Where(x => x.Name.EqualsNoCase(model.Name)
                && x.GetParameters().Length == 1
                && parameterType == x.GetParameters()[0].ParameterType
                && returnType == x.ReturnType).FirstOrDefault();
            if (method != null)
            {
                return true;
            }
            //  Didn't find the handler
            return this.SendError(model, $"DuplexWebSocketMessageHandler received an unknown method {model.Name}", ZalbevanErrorCodes.UnsupportedOperation);
        }

        private Boolean SendError(DuplexWebSocketMessageBase request, String message, ZalbevanErrorCodes errorCode)
        {
            var response = new DuplexWebSocketResponse(request, message, (Int32)errorCode);
            return this.SendError(request, response);
        }

        private Boolean SendError(DuplexWebSocketMessageBase request, Exception ex)
        {
            DuplexWebSocketResponse response;
            // An ZalbevanException keeps its own error code. All other exceptions get code -1.
            var lex = ex as ZalbevanException ?? (ex as TargetInvocationException)?.InnerException as ZalbevanException;
            if (lex != null)
            {
                response = new DuplexWebSocketResponse(request, lex.Message, lex.ErrorCode);
            }
            else if (ex is TargetInvocationException tex)
            {
                // Reports the handler's own exception rather than the reflection wrapper. It falls
                // back to the wrapper when there is no inner exception.
                var reportedException = tex.InnerException ?? tex;
                response = new DuplexWebSocketResponse(request, reportedException.Message, -1);
            }
            else
            {
                response = new DuplexWebSocketResponse(request, ex.Message, -1);
            }
            return this.SendError(request, response);
        }

        private Boolean SendError(DuplexWebSocketMessageBase request)
        {
            var response = new DuplexWebSocketResponse(request, "Request failed", -1);
            return this.SendError(request, response);
        }

        private Boolean SendError(DuplexWebSocketMessageBase request, DuplexWebSocketResponse response)
        {
            Tracer.Error($"Could not process the request, errorCode {response.ErrorCode}: {response.ErrorMessage}");
            // Only requests expect a reply. Errors for events, responses or a null message are
            // logged and never sent.
            if (request != null && request.MessageType == DuplexWebSocketMessageType.Request)
            {
                this.SendMessage(response);  // Send the response if requested
            }
            // Always false, so callers can return this result directly as their failure.
            return false;
        }

        /// <summary>
        /// The flag makes a second call do nothing. The disposed handle is set before it is
        /// disposed, so any blocked SendAndReceive wakes with index 0 instead of waiting on a
        /// closed handle.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    this._disposedEvent.Set();
                    this._disposedEvent.Dispose();
                }
                this._isDisposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
