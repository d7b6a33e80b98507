/*
 * Correlates request and response messages over a duplex WebSocket and dispatches incoming
 * messages to handler methods found by reflection. SendAndReceive gives each request a fresh id,
 * registers a wait handle under it, sends, and blocks until ReceiveResponse stores the matching
 * response and signals, until the timeout passes, or until the shared cancel handle is set.
 * Receive reads the message type, routes to ReceiveRequest, ReceiveEvent or ReceiveResponse, and
 * runs request and event methods on background tasks, sending request results or errors back.
 * Start wires the handler's callbacks and re-arms cancellation; Stop and Dispose set the cancel
 * handle to release every waiting caller.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract partial class DuplexWebSocketBase : IDisposable
    {
        /// <summary>
        /// Supplies IsEnabled, the default MessageTimeout and the public methods that incoming
        /// requests and events are dispatched to.
        /// </summary>
        private readonly DuplexWebSocketMessageHandler _messageHandler;

        /// <summary>
        /// Responses handed from ReceiveResponse to the waiting SendAndReceive call, keyed by
        /// message id; the waiter removes its own entry.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, DuplexWebSocketResponse> _responses;

        /// <summary>
        /// Pending SendAndReceive waits keyed by message id. Receive also uses membership here to
        /// treat an untyped message with a known id as a response.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, EventWaitHandle> _handles;

        /// <summary>
        /// Manual-reset, so once set it stays signalled and releases every current and later wait
        /// until Start resets it.
        /// </summary>
        private readonly EventWaitHandle _cancel;

        /// <summary>
        /// Only changed through Interlocked.Increment, so concurrent callers get distinct ids; the
        /// first id is 1, leaving 0 for untyped events.
        /// </summary>
        private Int32 _messageId;

        private Boolean _disposed;

        public abstract Boolean IsConnected { get; }

        public DuplexWebSocketBase(DuplexWebSocketMessageHandler messageHandler)
        {
            _messageHandler = ObjectExtensions.CheckNullArgument(messageHandler, nameof(messageHandler));
            _responses = new ConcurrentDictionary<Int32, DuplexWebSocketResponse>();
            _handles = new ConcurrentDictionary<Int32, EventWaitHandle>();
            _cancel = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        protected void Start()
        {
            // Lets the handler send requests, events and pings back through this instance.
            _messageHandler.SetCallbacks((DuplexWebSocketRequest request) => this.SendRequest(request), (DuplexWebSocketEvent a) => this.SendEvent(a), () => this.Ping());
            // Without the reset, a wait after an earlier Stop would end at once as canceled.
            _cancel.Reset();
        }

        protected void Stop()
        {
            // Setting cancel first makes every blocked SendAndReceive return false before the
            // callbacks are cleared.
            _cancel.Set();
            _messageHandler.SetCallbacks(null, null, null);
        }

        /// <summary>
        /// Hook with an empty default; called after a successful send with isIncoming false and for
        /// each parsed incoming message with isIncoming true.
        /// </summary>
        protected virtual void WriteMessageToFile(Int32 messageId, String messageName, String message, Boolean isIncoming)
        {
        }

        /// <summary>
        /// Returns true only when the handler is enabled, serialization succeeds and Send accepts
        /// the text for the message's client id; any other case is traced and gives false.
        /// </summary>
        private Boolean SendMessage(DuplexWebSocketMessageBase message)
        {
            if (!this._messageHandler.IsEnabled)
            {
                Tracer.Warning($"SendMessage, Id={message.Id}, {message.Name} has been dropped due server not connected");

                return false;
            }

            if (JsonHelpers.TrySerializeAnyObject(message, out var text) && this.Send(message.ClientId, text))
            {
                this.WriteMessageToFile(message.Id, message.Name, text, false);

                Tracer.Verbose($"SendMessage, Id={message.Id}, {message.Name} has been successfully sent");

                return true;
            }

            Tracer.Warning($"SendMessage, Id={message.Id}, {message.Name} has been dropped due send failed");

            return false;
        }

        /// <summary>
        /// Blocking call that returns true only when a response for this request's id arrives
        /// before the timeout and before cancellation.
        /// </summary>
        public Boolean SendAndReceive(DuplexWebSocketRequest request, out DuplexWebSocketResponse response)
        {
            response = null;
            if (!this._messageHandler.IsEnabled)
            {
                Tracer.Warning("SendAndReceive, name=" + request.Name + "has been dropped due server not connected");

                return false;
            }

            var messageId = Interlocked.Increment(ref this._messageId);

            Tracer.Verbose($"SendAndReceive, Start, id={messageId}");

            try
            {
                using (var messageReceived = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    // The handle is registered before sending so a response that comes back
                    // immediately still finds its waiter.
                    this._handles.TryAdd(key: messageId, value: messageReceived);

                    request.Id = messageId;
                    if (!this.SendMessage(message: request))
                    {
                        return false;
                    }

                    // A negative Timeout selects the handler's MessageTimeout; for example Timeout
                    // -1 waits MessageTimeout milliseconds, while Timeout 5000 waits 5000. If both
                    // handles are signalled, WaitAny reports the lower index, so cancellation
                    // wins.
                    var handleNum = WaitHandle.WaitAny(new WaitHandle[] { this._cancel, messageReceived }, request.Timeout < 0 ? this._messageHandler.MessageTimeout : request.Timeout);

                    if (handleNum == WaitHandle.WaitTimeout)
                    {
                        Tracer.Warning($"SendAndReceive timed out, id={messageId}");

                        return false;
                    }

                    if (handleNum == 0)
                    {
                        Tracer.Warning($"SendAndReceive canceled, id={messageId}");

                        return false;
                    }

                    // ReceiveResponse stores the response before setting the handle, so a
                    // signalled wait normally finds it here.
                    if (!this._responses.TryRemove(messageId, out response))
                    {
                        Tracer.Warning($"SendAndReceive received no response body, id={messageId}");

                        return false;
                    }

                    Tracer.Verbose($"SendAndReceive, Received, id={messageId}");

                    return true;
                }
            } catch (Exception ex)
            {
                Tracer.Error(ex, "SendAndReceive, failed");

                return false;
            } finally
            {
                // Runs on every exit path, so a late response no longer finds a handle and is only
                // traced as unexpected.
                this._handles.TryRemove(messageId, out var _);
            }
        }

        /// <summary>
        /// Callback given to the handler; any failure of SendAndReceive becomes a null response.
        /// </summary>
        private DuplexWebSocketResponse SendRequest(DuplexWebSocketRequest definition) => this.SendAndReceive(request: definition, out var response) ? response : null;

        private void SendEvent(DuplexWebSocketEvent definition) => this.SendMessage(definition);

        /// <summary>
        /// Entry point for raw incoming text. The JSON is parsed once into the common envelope to
        /// read type and id, and again into the specific type by the chosen Receive method.
        /// </summary>
        protected void Receive(String clientId, String json)
        {
            try
            {
                if (!this._messageHandler.IsEnabled)
                {
                    Tracer.Warning(message: "Message handler isn't ready");

                    return;
                }

                if (!JsonHelpers.TryDeserializeAnyObject(json, out DuplexWebSocketMessage messageHandle))
                {
                    Tracer.Warning(message: "Message handle isn't ready");

                    return;
                }

                Tracer.Verbose($"Receive, Type={messageHandle.MessageType}, Id={messageHandle.Id}, Name={messageHandle.Name}");
                this.WriteMessageToFile(messageHandle.Id, messageHandle.Name, json, true);

                switch (messageHandle.MessageType)
                {
                    case DuplexWebSocketMessageType.Request:
                        this.ReceiveRequest(clientId, json);
                        break;
                    case DuplexWebSocketMessageType.Event:
                        this.ReceiveEvent(clientId, json);
                        break;
                    case DuplexWebSocketMessageType.Response:
                        this.ReceiveResponse(clientId, json);
                        break;
                    // An untyped message is classified by id: 0 means event, an id with a pending
                    // wait means response, anything else is handled as a request.
                    case DuplexWebSocketMessageType.None:
                        if (messageHandle.Id == 0)
                        {
                            // It is an event message as its id is 0

                            Tracer.Verbose($"Receive, event found: id={messageHandle.Id}");
                            this.ReceiveEvent(clientId, json);
                        }
                        else if (this._handles.ContainsKey(messageHandle.Id))
                        {
                            // It is a response message as its id isn't 0 and the message is waiting in queue
                            Tracer.Verbose($"Receive, response found: id={messageHandle.Id}");
                            this.ReceiveResponse(clientId, json); 
                        }
                        else
                        {
                            // It is a request message as its id isn't 0 but the messag isn't waiting in queue
                            // The message must be declared as a request explicitly
                            Tracer.Verbose($"Receive, request declared: id={messageHandle.Id}");
                            this.ReceiveRequest(clientId, json);
                        }

                        break;
                    default:
                        Tracer.Error($"Receive, the message type {messageHandle.MessageType} is unknown");
                        break;
                }
            } catch (Exception ex)
            {
                Tracer.Error(ex, "Receive, failed");
            }
        }

        /// <summary>
        /// The request's method must take exactly DuplexWebSocketRequest and be declared to return
        /// Object. It runs on a separate task so Receive returns without waiting for the handler.
        /// </summary>
        private void ReceiveRequest(String clientId, String json)
        {
            if (!this.TryDeserializeMethod<DuplexWebSocketRequest>(json, out var definition))
            {
                return;
            }

            definition.ClientId = clientId;
            if (!this.FindMethodInfo(definition, typeof(DuplexWebSocketRequest), typeof(Object), out var methodInfo))
            {
                return;
            }

            Helpers.StartNewTask(() =>
            {
                try
                {
                    var response = methodInfo.Invoke(obj: this._messageHandler, parameters: new Object[] { definition });
                    // A null result or a boxed false counts as failure and sends the generic error
                    // instead of a response.
                    if (response is null || (response is Boolean success && !success))
                    {
                        Tracer.Error($"ReceiveRequest processing request, id={definition.Id}, name={definition.Name} failed");

                        this.SendError(definition);

                        return;
                    }

                    var result = new DuplexWebSocketResponse(definition, response);

                    this.SendMessage(result);
                } catch (Exception ex)
                {
                    Tracer.Error(ex, $"ReceiveRequest processing request, id={definition.Id}, name={definition.Name} failed");

                    this.SendError(definition, ex);
                }
            }, TaskCreationOptions.DenyChildAttach);
        }

        /// <summary>
        /// Event methods must take DuplexWebSocketEvent and return void; nothing is sent back on
        /// success.
        /// </summary>
        private void ReceiveEvent(String clientId, String json)
        {
            if (!this.TryDeserializeMethod<DuplexWebSocketEvent>(json, out var eventDefinition))
            {
                return;
            }
            eventDefinition.ClientId = clientId;
            if (!this.FindMethodInfo(eventDefinition, typeof(DuplexWebSocketEvent), typeof(void), out var methodInfo))
            {
                return;
            }

            Helpers.StartNewTask(() =>
            {
                try
                {
                    methodInfo.Invoke(obj: this._messageHandler, parameters: new Object[] { eventDefinition });
                } catch (Exception ex)
                {
                    Tracer.Error(ex, $"ReceiveEvent processing event, id={eventDefinition.Id}, name={eventDefinition.Name} failed");

                    // SendError sends only for request messages, so an event's failure is only
                    // traced.
                    this.SendError(eventDefinition, ex);
                }
            }, TaskCreationOptions.DenyChildAttach);
        }

        private void ReceiveResponse(String clientId, String json)
        {
            if (!this.TryDeserializeMethod<DuplexWebSocketResponse>(json, out var definition))
            {
                return;
            }
            definition.ClientId = clientId;

            // Id 0 cannot match a wait, since ids start at 1. The error is only traced because
            // SendError sends nothing for a response.
            if (definition.Id == 0)
            {
                this.SendError(definition, $"Received a response message which doesn't have a message ID", ZalbevanErrorCodes.ErrorBadArgument);

                return;
            }

            // Removing the handle here means a duplicate response for the same id falls through to
            // the warning.
            if (this._handles.TryRemove(definition.Id, out var messageReceived))
            {
                // The response is stored before Set so the woken waiter can take it out of
                // _responses.
                this._responses.TryAdd(definition.Id, definition);
                messageReceived.Set();

                return;
            }

            Tracer.Warning($"ReceiveResponse received are not expected, id={definition.Id}");
        }

        private Boolean TryDeserializeMethod<T>(String json, out T definition) where T : DuplexWebSocketMessageBase
        {
            if (!JsonHelpers.TryDeserializeAnyObject(json, out definition))
            {
                // The message is passed as null because parsing failed, so SendError only traces
                // this.
                this.SendError(message: null, errorMessage: "Deserialization message failed", errorCode: ZalbevanErrorCodes.ErrorBadNetwork);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the handler's runtime type for a public instance method whose name matches
        /// message.Name through EqualsNoCase, with exactly one parameter of exactly parameterType
        /// and exactly returnType; the first match is used.
        /// </summary>
        private Boolean FindMethodInfo(DuplexWebSocketMessageBase message, Type parameterType, Type returnType, out MethodInfo methodInfo)
        {
            var methodInfoList = this._messageHandler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public);

            methodInfo = methodInfoList.Where(a => {
                var parameterInfos = a.GetParameters();

                if ((1 != parameterInfos.Length) || !(a.Name.EqualsNoCase(message.Name)) || (parameterType != parameterInfos[0].ParameterType) || (returnType != a.ReturnType))
                {
                    return false;
                }

                return true;
            }).FirstOrDefault();

            if (null != methodInfo)
            {
                return true;
            }

            // SendError always returns false, so a missing method reports failure to the caller.
            return this.SendError(message, $"ReceiveRequest, the method {message.Name} isn't defined, please notify the plug-in developer to have a look.", ZalbevanErrorCodes.ErrorNotSupported);
        }

        private Boolean SendError(DuplexWebSocketMessageBase message, String errorMessage, ZalbevanErrorCodes errorCode)
        {
            var result = new DuplexWebSocketResponse(message, errorMessage, (Int32)errorCode);

            return this.SendError(message, result);
        }

        /// <summary>
        /// Exceptions thrown inside a method run through MethodInfo.Invoke arrive wrapped in
        /// TargetInvocationException, so they take the second branch: the inner exception's message
        /// with code -1.
        /// </summary>
        private Boolean SendError(DuplexWebSocketMessageBase message, Exception ex)
        {
            DuplexWebSocketResponse result;

            if (ex is ZalbevanException laEx)
            {
                result = new DuplexWebSocketResponse(message, laEx.Message, laEx.ErrorCode);
            } else if (ex is TargetInvocationException)
            {
                result = new DuplexWebSocketResponse(message, (ex.InnerException ?? ex).Message, -1);
            } else
            {
                result = new DuplexWebSocketResponse(message, ex.Message, -1);
            }

            return this.SendError(message, result);
        }

        private Boolean SendError(DuplexWebSocketMessageBase message) => SendError(message, new DuplexWebSocketResponse(message, "unknown response message", -1));

        /// <summary>
        /// Every error is traced, but a reply goes out only when the original message is a request;
        /// events, responses and a null message are never answered. Always returns false.
        /// </summary>
        private Boolean SendError(DuplexWebSocketMessageBase message, DuplexWebSocketResponse result)
        {
            Tracer.Error($"SendError, errorCode={result.ErrorCode}, {result.ErrorMessage}");

            if (DuplexWebSocketMessageType.Request == message?.MessageType)
            {
                this.SendMessage(result);
            }

            return false;
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Set before Dispose so threads blocked in SendAndReceive are released rather
                    // than left waiting on a disposed handle.
                    this._cancel.Set();
                    this._cancel.Dispose();
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
