/*
 * Gives a message handler a request/response and event channel over a duplex socket, with the
 * transport's Send and connection state left to subclasses. Start hands the handler callbacks for
 * sending requests and events and for pinging, and Stop removes them. Outgoing requests get a
 * rising Id and block in SendAndReceive until ReceiveResponse files the matching response and
 * signals that Id's wait handle. Incoming requests and events are routed by Receive to handler
 * methods found by reflection, which run on separate tasks. Requests that fail get an error
 * response, while failed events are only logged.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    using BelraNix;

    /// <summary>
    /// Defines the <see cref="DuplexWebSocketBase" />
    /// </summary>
    public abstract partial class DuplexWebSocketBase : IDisposable
    {
        /// <summary>
        /// Target of the reflective dispatch and source of the IsEnabled gate, the default timeout
        /// and the callbacks.
        /// </summary>
        private readonly DuplexWebSocketMessageHandler _messageHandler;

        /// <summary>
        /// Last Id handed out. It only changes through Interlocked.Increment, so the first request
        /// gets 1 and 0 never names an outgoing request.
        /// </summary>
        private int _requestId = 0;

        /// <summary>
        /// Holds a response between its arrival in ReceiveResponse and its pickup by the waiting
        /// SendAndReceive call, keyed by request Id.
        /// </summary>
        private readonly ConcurrentDictionary<int, DuplexWebSocketResponse> _incomingMessages;

        /// <summary>
        /// Holds one wait handle for each request still waiting for a reply. Receive also checks
        /// this map to tell a response from a request when the message type is None.
        /// </summary>
        private readonly ConcurrentDictionary<int, EventWaitHandle> _alertsByRequestId;

        /// <summary>
        /// Manual reset, so once set it stays signalled and wakes every pending SendAndReceive
        /// until Start resets it.
        /// </summary>
        private readonly EventWaitHandle _stopHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        private bool _disposed;

        public abstract bool IsConnected { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplexWebSocketBase" /> class.
        /// </summary>
        /// <param name="messageHandler">The messageHandler<see cref="DuplexWebSocketMessageHandler" /></param>
        public DuplexWebSocketBase(DuplexWebSocketMessageHandler messageHandler)
        {
            this._messageHandler = messageHandler.CheckNullArgument(nameof(messageHandler));

            this._incomingMessages = new ConcurrentDictionary<int, DuplexWebSocketResponse>();

            this._alertsByRequestId = new ConcurrentDictionary<int, EventWaitHandle>();
        }

        /// <summary>
        /// The Start
        /// </summary>
        protected void Start()
        {
            // Register the callback methods that the handler can call.
            this._messageHandler.SetCallbacks(
                request => SendRequest(request),
                wsevent => SendEvent(wsevent),
                () => Ping());

            // Reset after the callbacks are installed so that requests made after a
            // Stop-then-Start cycle are not cancelled at once.
            this._stopHandle.Reset();
        }

        /// <summary>
        /// The Stop
        /// </summary>
        protected void Stop()
        {
            // Set before the callbacks are cleared so that any SendAndReceive still waiting
            // returns as cancelled.
            this._stopHandle.Set();

            // Clear the callback methods that the handler can call.
            this._messageHandler.SetCallbacks(null, null, null);
        }

        /// <summary>
        /// The WriteMessageToFile
        /// </summary>
        /// <param name="messageId">The messageId<see cref="int" /></param>
        /// <param name="messageName">The messageName<see cref="string" /></param>
        /// <param name="message">The message<see cref="string" /></param>
        /// <param name="isIncoming">The isIncoming<see cref="bool" /></param>
        protected virtual void WriteMessageToFile(int messageId, string messageName, string message, bool isIncoming)
        {
        }

        /// <summary>
        /// The SendMessage
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool SendMessage(DuplexWebSocketMessageBase message)
        {
            // Every send path, responses and errors included, passes through this gate, so nothing
            // goes out while the handler is disabled.
            if (!this._messageHandler.IsEnabled)
            {
                Tracer.Warning($"{message.Id}:{message.Name} Cannot send message. Message handler isn't enabled!");
                return false;
            }

            var serObject = default(string);
            // The && short-circuits, so Send is never called when serialization fails, and both
            // cases give the same false result.
            var result = JsonHelpers.TrySerializeAnyObject(message, out serObject) && Send(message.ClientId, serObject);
            if (result)
            {
                // Only successful sends reach the logging hook, with isIncoming false.
                this.WriteMessageToFile(message.Id, message.Name, serObject, false);
                Tracer.Verbose($"{message.Id}:{message.Name} Sent");
            }
            else
            {
                Tracer.Warning($"Failed to send message {message.Id}:{message.Name}");
            }

            return result;
        }

        /// <summary>
        /// The SendAndReceive
        /// </summary>
        /// <param name="request">The request<see cref="DuplexWebSocketRequest" /></param>
        /// <param name="response">The response<see cref="DuplexWebSocketResponse" /></param>
        /// <returns>The <see cref="bool" /></returns>
        public bool SendAndReceive(DuplexWebSocketRequest request, out DuplexWebSocketResponse response)
        {
            // The out value stays null on every failure path, including exceptions.
            response = null;

            if (!this._messageHandler.IsEnabled)
            {
                Tracer.Warning($"{request.Name} Cannot send message. Request handle isn't enabled!");
                return false;
            }

            // Interlocked keeps Ids unique across threads calling at once; after int.MaxValue the
            // counter wraps to int.MinValue.
            var messageId = Interlocked.Increment(ref this._requestId);

            Tracer.Verbose($"Sending Request-{messageId}");

            try
            {
                // Manual reset, so a Set that lands before WaitAny starts is not lost.
                using (var requestWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    // Create an event to signal when a response is received.
                    this._alertsByRequestId.TryAdd(messageId, requestWaitHandle);

                    // Transmit the request.
                    request.Id = messageId;

                    if (!this.SendMessage(request))
                    {
                        return false;
                    }

                    // A negative request.Timeout falls back to the handler's MessageTimeout. For
                    // example, Timeout -1 uses MessageTimeout, while Timeout 0 only polls once. If
                    // both handles are already signalled, WaitAny returns the lowest index, 0, so
                    // a stop wins over a reply.
                    var waitResult = WaitHandle.WaitAny(new WaitHandle[] { this._stopHandle, requestWaitHandle }, (request.Timeout < 0) ? this._messageHandler.MessageTimeout : request.Timeout);

                    // Cancel if user request
                    if (waitResult == 0)
                    {
                        Tracer.Warning($"Request-{messageId} Cancelled by user!");
                        return false;
                    }

                    // Did we timeout?
                    if (WaitHandle.WaitTimeout == waitResult)
                    {
                        Tracer.Warning($"Request-{messageId} Timeout!");
                        return false;
                    }

                    // Try to read the response
                    if (!this._incomingMessages.TryRemove(messageId, out response))
                    {
                        Tracer.Warning($"Failed to find response to request Request-{messageId}!");
                        return false;
                    }
                    else
                    {
                        Tracer.Verbose($"Found response to request Request-{messageId}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception occurred");
            }
            finally
            {
                // Runs on every exit path. Once the alert is gone, a response that arrives late is
                // logged as unmatched by ReceiveResponse and not stored.
                this._alertsByRequestId.TryRemove(messageId, out var alert);
            }

            return false;
        }

        /// <summary>
        /// The SendRequest
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketRequest" /></param>
        /// <returns>The <see cref="DuplexWebSocketResponse" /></returns>
        private DuplexWebSocketResponse SendRequest(DuplexWebSocketRequest message)
        {
            // Adapts SendAndReceive to the handler's callback shape: null means any failure,
            // whether disabled, send failure, cancel, timeout or no response.
            var res = default(DuplexWebSocketResponse);

            if (!this.SendAndReceive(message, out res))
            {
                return null;
            }

            return res;
        }

        /// <summary>
        /// The SendEvent
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketEvent" /></param>
        private void SendEvent(DuplexWebSocketEvent message)
        {
            // The bool result is dropped; an event gets no reply, so there is nothing to wait for.
            this.SendMessage(message);
        }

        /// <summary>
        /// The Receive
        /// </summary>
        /// <param name="clientId">The clientId<see cref="string" /></param>
        /// <param name="json">The json<see cref="string" /></param>
        protected void Receive(string clientId, string json)
        {
            // Stays None until deserialization succeeds; after that it only feeds the switch.
            var type = DuplexWebSocketMessageType.None;
            try
            {
                if (!this._messageHandler.IsEnabled)
                {
                    Tracer.Warning("Ignore! Message handler isn't enabled!");
                    return;
                }

                // This pass only reads the type, Id and Name. The raw json goes on to each receive
                // method, which parses it again as its own concrete type.
                if (!JsonHelpers.TryDeserializeAnyObject<DuplexWebSocketMessage>(json, out var message))
                {
                    Tracer.Warning("Failed to deserialize message!");
                    return;
                }

                Tracer.Verbose($"Message Type is {message.MessageType}, message {message.Id}:{message.Name}");
                // Logged before dispatch, so messages that later fail to match a handler method
                // are still recorded.
                this.WriteMessageToFile(message.Id, message.Name, json, true);
                type = message.MessageType;

                switch (type)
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
                        // Id 0 is never given to an outgoing request, so it is treated as an
                        // event. A non-zero Id with a pending alert is taken as a reply to us, and
                        // any other Id as a new request from the peer.
                        if (message.Id == 0)
                        {
                            Tracer.Verbose($"Id is {message.Id}, assume event");
                            ReceiveEvent(clientId, json);
                        }
                        else if (this._alertsByRequestId.ContainsKey(message.Id))
                        {
                            Tracer.Verbose($"Id is {message.Id}, assume response");
                            ReceiveResponse(clientId, json);
                        }
                        else
                        {
                            Tracer.Verbose($"Id is {message.Id}, assume request");
                            ReceiveRequest(clientId, json);
                        }
                        break;

                    default:
                        Tracer.Error($"Message type {message.MessageType} isn't implemented.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a bad message does not break the
                // caller's receive loop.
                Tracer.Error(ex, "Exception occured");
            }
        }

        /// <summary>
        /// The ReceiveRequest
        /// </summary>
        /// <param name="clientId">The clientId<see cref="string" /></param>
        /// <param name="json">The json<see cref="string" /></param>
        private void ReceiveRequest(string clientId, string json)
        {
            // On failure the error goes out with a null message, so SendError only logs it and
            // sends no reply.
            if (!TryDeserializeMethod(json, out DuplexWebSocketRequest request))
            {
                return;
            }

            // The sender's ClientId is stamped on the request, so a response built from it in
            // SendMessage goes back to the same peer.
            request.ClientId = clientId;

            // Handler methods for requests must take exactly one DuplexWebSocketRequest and return
            // exactly object.
            if (!FindMethodInfo(request, typeof(DuplexWebSocketRequest), typeof(object), out var methodInfo))
            {
                return;
            }

            // Handler work runs off the receive thread, so a slow handler does not hold up later
            // messages, including responses other threads are waiting for.
            Helpers.StartNewTask(() =>
            {
                try
                {
                    // MethodInfo.Invoke wraps a handler exception in a TargetInvocationException,
                    // which the SendError overload for exceptions unwraps.
                    var result = methodInfo.Invoke(_messageHandler, [request]);

                    var response = default(DuplexWebSocketResponse);

                    // A non-null result counts as success unless it is the boolean false. For
                    // example, returning true or a data object gives a normal response, while null
                    // or false sends the generic "Unknown error" response with code -1.
                    if (null != result && (!(result is bool) || (bool)result))
                    {
                        // Make a response
                        response = new DuplexWebSocketResponse(request, result);
                    }
                    else
                    {
                        Tracer.Error($"Failed while handling {request.Id} {request.Name}");
                        this.SendError(request);
                        return;
                    }

                    this.SendMessage(response);

                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Failed while handling {request.Id} {request.Name}");
                    this.SendError(request, ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The ReceiveEvent
        /// </summary>
        /// <param name="clientId">The clientId<see cref="string" /></param>
        /// <param name="json">The json<see cref="string" /></param>
        private void ReceiveEvent(string clientId, string json)
        {
            // A deserialization failure here is only logged, because SendError sends nothing for a
            // null message.
            if (!this.TryDeserializeMethod(json, out DuplexWebSocketEvent wsevent))
            {
                return;
            }

            wsevent.ClientId = clientId;

            // Event handlers must take exactly one DuplexWebSocketEvent and return void.
            if (!FindMethodInfo(wsevent, typeof(DuplexWebSocketEvent), typeof(void), out var methodInfo))
            {
                return;
            }

            Helpers.StartNewTask(() =>
            {
                try
                {
                    _ = methodInfo.Invoke(_messageHandler, [wsevent]);
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Failed while handling event {wsevent.Id}:{wsevent.Name}");

                    // An event is not a request, so this only logs and no error goes back to the
                    // peer.
                    this.SendError(wsevent, ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The ReceiveResponse
        /// </summary>
        /// <param name="clientId">The clientId<see cref="string" /></param>
        /// <param name="json">The json<see cref="string" /></param>
        private void ReceiveResponse(string clientId, string json)
        {
            if (!this.TryDeserializeMethod(json, out DuplexWebSocketResponse wsresponse))
            {
                return;
            }

            wsresponse.ClientId = clientId;

            // Find the waiting thread, if there is one.
            var num = wsresponse.Id;
            // Id 0 cannot match any outgoing request. The error passes the response itself, which
            // is not a request, so it is only logged.
            if (num == 0)
            {
                this.SendError(wsresponse, "Id = 0", ZalbevanErrorCodes.InvalidJson);
            }
            else
            {
                // TryRemove claims the alert, so a duplicate response for the same Id finds
                // nothing and is only logged.
                if (this._alertsByRequestId.TryRemove(num, out var alert))
                {
                    // Deliver the data and signal the waiting thread that it has arrived.
                    this._incomingMessages.TryAdd(num, wsresponse);
                    // The response is stored before Set so that the woken SendAndReceive finds it.
                    alert.Set();
                }
                else
                {
                    Tracer.Warning($"Failed to find alert for request ID {num}");
                }
            }
        }

        /// <summary>
        /// The TryDeserializeMethod
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">The json<see cref="string" /></param>
        /// <param name="message">The message<see cref="T" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool TryDeserializeMethod<T>(string json, out T message) where T : DuplexWebSocketMessageBase
        {
            // Shared by the three receive paths; T fixes the concrete message type that the raw
            // json is read as.
            if (JsonHelpers.TryDeserializeAnyObject(json, out message))
            {
                return true;
            }

            SendError(null, "Failed to deserialize message!", ZalbevanErrorCodes.InvalidJson);
            return false;
        }

        /// <summary>
        /// The FindMethodInfo
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <param name="targetType">The targetType<see cref="Type" /></param>
        /// <param name="returnType">The returnType<see cref="Type" /></param>
        /// <param name="methodInfo">The methodInfo<see cref="MethodInfo" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool FindMethodInfo(DuplexWebSocketMessageBase message, Type targetType, Type returnType, out MethodInfo methodInfo)
        {
            // Includes non-public instance methods, so private handler methods are reachable from
            // message names.
            var methods = this._messageHandler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);

            // Name matching ignores case via EqualsNoCase. Types are compared with exact equality,
            // so a parameter of a derived or base type, or a different return type such as a Task,
            // does not match. When several methods qualify, the first one returned by reflection
            // wins.
            methodInfo = methods.Where(a =>
            {
                // Must match name
                if (!StringExtensions.EqualsNoCase(a.Name, message.Name))
                {
                    return false;
                }

                // Must match parameter count
                var pars = a.GetParameters();
                if (1 != pars.Length)
                {
                    return false;
                }

                // Must match parameter type
                if (targetType != pars[0].ParameterType)
                {
                    return false;
                }

                // Must have expected return type
                if (returnType != a.ReturnType)
                {
                    return false;
                }

                return true;
            }).FirstOrDefault();

            if (null == methodInfo)
            {
                // SendError always returns false, so this reports the miss and the lookup failure
                // in a single step.
                return this.SendError(message, $"Unknown endpoint {message.Name}", ZalbevanErrorCodes.UnknownMethod);
            }

            return true;
        }

        /// <summary>
        /// The SendError
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <param name="errorMessage">The errorMessage<see cref="string" /></param>
        /// <param name="errorCode">The errorCode<see cref="ZalbevanErrorCodes" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool SendError(DuplexWebSocketMessageBase message, string errorMessage, ZalbevanErrorCodes errorCode)
        {
            // Converts the enum to its int code for the response.
            var response = new DuplexWebSocketResponse(message, errorMessage, (int)errorCode);
            return this.SendError(message, response);
        }

        /// <summary>
        /// The SendError
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <param name="ex">The ex<see cref="Exception" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool SendError(DuplexWebSocketMessageBase message, Exception ex)
        {
            DuplexWebSocketResponse response;

            // Error codes: a ZalbevanException keeps its own code, while every other exception
            // gets -1.
            if (ex is ZalbevanException zalbevanException)
            {
                response = new DuplexWebSocketResponse(message, zalbevanException.Message, zalbevanException.ErrorCode);
            }
            else if (ex is TargetInvocationException targetInvocationException)
            {
                // Takes the handler's own exception message where there is one, rather than the
                // reflection wrapper's message.
                var message2 = (targetInvocationException.InnerException ?? targetInvocationException).Message;
                response = new DuplexWebSocketResponse(message, message2, -1);
            }
            else
            {
                response = new DuplexWebSocketResponse(message, ex.Message, -1);
            }

            return this.SendError(message, response);
        }

        /// <summary>
        /// The SendError
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool SendError(DuplexWebSocketMessageBase message)
        {
            // Used when a request handler returned null or false without throwing.
            var response = new DuplexWebSocketResponse(message, "Unknown error", -1);
            return this.SendError(message, response);
        }

        /// <summary>
        /// The SendError
        /// </summary>
        /// <param name="message">The message<see cref="DuplexWebSocketMessageBase" /></param>
        /// <param name="response">The response<see cref="DuplexWebSocketResponse" /></param>
        /// <returns>The <see cref="bool" /></returns>
        private bool SendError(DuplexWebSocketMessageBase message, DuplexWebSocketResponse response)
        {
            // Every SendError overload ends here. It always logs and always returns false, so
            // callers can return its result as a failure.
            Tracer.Error($"Send error response with error code {response.ErrorCode}: {response.ErrorMessage}");

            // Only requests get an error reply. Events, responses and a null message are only
            // logged. The reply still passes SendMessage's enabled check.
            if (null != message && (int)DuplexWebSocketMessageType.Request == (int)message.MessageType)
            {
                this.SendMessage(response);
            }

            return false;
        }

        #region IDisposable

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool" /></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Set before Dispose so that any pending SendAndReceive wakes with the stop
                    // index and returns cancelled.
                    this._stopHandle.Set();
                    this._stopHandle.Dispose();
                }

                // Marked done even when disposing is false, so a second call does nothing.
                this._disposed = true;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) has already released the stop handle, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
