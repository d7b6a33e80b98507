/*
 * Routes the messages of one channel between a transport and a handler object. It pairs outgoing
 * requests with their responses, and it dispatches incoming requests and events to handler methods
 * found by reflection. SendAndReceive registers a wait handle under a new message id, sends the
 * request through the sender delegate and blocks. ReceiveResponse stores the matching response and
 * signals that handle. Incoming requests and events pass through the handler's pre-process hook,
 * then a handler method run on its own task, then the post-process hook. Stop sets one shared
 * manual-reset handle, which releases every blocked SendAndReceive at once.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class ZalbevanMessageProcessor : IDisposable
    {
        private readonly ZalbevanMessageHandler _messageHandler;

        private readonly SendMessageAction _sender;

        /// <summary>
        /// Manual-reset handle that stays set from Stop until the next Start. While it is set,
        /// every SendAndReceive wait, current or new, ends at once.
        /// </summary>
        private readonly EventWaitHandle _cancelWaitHandle;

        /// <summary>
        /// Hands a response from ReceiveResponse to the SendAndReceive call waiting on the same
        /// message id. The waiting call removes the entry when it wakes.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, ZalbevanMessageResponse> _responses = new ConcurrentDictionary<Int32, ZalbevanMessageResponse>();

        /// <summary>
        /// Holds one handle for each request that still awaits its response, keyed by message id.
        /// An entry exists only from just before the send until SendAndReceive returns, or until
        /// ReceiveResponse claims it.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, EventWaitHandle> _waitHandles = new ConcurrentDictionary<Int32, EventWaitHandle>();

        /// <summary>
        /// Gets or sets the last used message number
        /// </summary>
        private Int32 _serviceMessageIdentifier;

        /// <summary>
        /// Guards Start and Stop so that each one acts only on a state change. A repeated call
        /// returns false and does nothing.
        /// </summary>
        private Boolean _running;

        private readonly String _channelName;

        public String ChannelName => this._channelName;

        public ZalbevanMessageProcessor(String channel, ZalbevanMessageHandler messageHandler, SendMessageAction sender)
        {
            this._cancelWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            this._channelName = channel.CheckNullOrEmptyArgument(nameof(channel));
            this._messageHandler = messageHandler.CheckNullArgument(nameof(messageHandler));
            this._sender = sender.CheckNullArgument(nameof(sender));
        }

        public void Dispose()
        {
            this.Stop();
            // Stop runs first so that any waiting sender is released before the cancel handle is
            // disposed.
            this._cancelWaitHandle.Dispose();
        }

        public Boolean Start()
        {
            if (this._running)
            {
                return false;
            }

            // Stop leaves the manual-reset handle set. Without this reset, every SendAndReceive
            // after a restart would see index 0 signalled and return false at once.
            this._cancelWaitHandle.Reset(); // Just in case...

            // The handler gets this processor's Send and SendAndReceive as delegates, so it can
            // send messages and make requests on the channel itself.
            this._messageHandler.Start(this.ChannelName, new SendMessageAction(this.Send), new SendAndReceiveAction(this.SendAndReceive));

            this._running = true;

            return true;
        }

        public Boolean Stop()
        {
            if (!this._running)
            {
                return false;
            }

            // Set before the handler stops, so blocked requests return false instead of waiting
            // for their timeout.
            this._cancelWaitHandle.Set();

            this._messageHandler.Stop();

            this._running = false;

            return true;
        }

        public void ClientConnected(String clientType) => this._messageHandler.ClientConnected(clientType);

        public void ClientDisconnected(String clientType) => this._messageHandler.ClientDisconnected(clientType);

        public String GetClientType(String clientId) => this._messageHandler.GetClientType(clientId);

        private Boolean Send(ZalbevanMessageBase message) => this._sender.Invoke(message);

        #region Requests

        /// <summary>
        /// Sends a request message and waits for its response, until it arrives, the wait times out or the processor is stopped.
        /// </summary>
        public Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            response = null;

            // The counter starts at 0, so the first id is 1. This keeps id 0 free, which
            // ReceiveResponse treats as a response with no id.
            var messageId = Interlocked.Increment(ref this._serviceMessageIdentifier);
            Tracer.Trace($"Sending request (Id: {messageId}, Channel: {request.ChannelName}, Name: {request.Name})");

            try
            {
                using var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Registered before the send so that a response arriving quickly still finds its
                // handle in ReceiveResponse.
                this._waitHandles.TryAdd(messageId, waitHandle);

                // ReceiveResponse matches a response to its waiting caller only by this id.
                request.Id = messageId;
                if (!this.Send(request))
                {
                    return false;
                }

                // Wait for either the response or a signal to stop waiting
                var waitResult = WaitHandle.WaitAny([this._cancelWaitHandle, waitHandle], this._messageHandler.MessageTimeout);

                if (waitResult == 0) // Cancel wait handle signaled
                {
                    Tracer.Warning($"ReceiveNow: Aborted wait for Response. Service shutdown. Message Id: {messageId}");
                    return false;
                }
                else if (waitResult == WaitHandle.WaitTimeout) // Wait timed out
                {
                    Tracer.Warning($"ReceiveNow: Received null response. Timeout. Message Id: {messageId}");
                    return false;
                }
                else if (!this._responses.TryRemove(messageId, out response))
                {
                    Tracer.Warning($"ReceiveNow: Could not remove the message from wait queue. Message Id: {messageId}");
                    return false;
                }
                else
                {
                    Tracer.Verbose($"ReceiveNow: Received response message {messageId}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected error");
            }
            finally
            {
                // Removes the entry on every exit path, whether success, timeout, send failure or
                // exception. A response that arrives later finds no waiter and goes to the
                // handler's post-process hook instead.
                this._waitHandles.TryRemove(messageId, out _);
            }

            return false;
        }

        /// <summary>
        /// True only while a SendAndReceive call for this id is still blocked, and before
        /// ReceiveResponse has claimed its handle.
        /// </summary>
        public Boolean WaitsForResponse(Int32 id) => this._waitHandles.ContainsKey(id);

        public void ReceiveRequest(ZalbevanMessageRequest request)
        {
            Tracer.Trace($"ProcessRequestMessage (Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name})");

            Boolean keepProcessing;
            try
            {
                // A pre-process hook that returns true answers the request by itself, and no
                // handler method is looked up.
                if (this._messageHandler.TryPreProcessRequestMessage(request, out var returnValue))
                {
                    this.SendResponse(request, returnValue);
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"ProcessRequestMessage: PreProcessRequestMessage error. Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name}");
                this.SendError(request, ex);
            }

            keepProcessing = true;
            // The handler method must return Object and take exactly one ZalbevanMessageRequest.
            // If none matches, FindMethodInfo has already sent an unsupported-message error, and
            // keepProcessing stays true.
            if (this.FindMethodInfo(request, typeof(ZalbevanMessageRequest), typeof(Object), out var methodInfo))
            {
                keepProcessing = false;
            }

            if (!keepProcessing)
            {
                // The handler method runs on a long-running task and sends its own response or
                // error from there. ReceiveRequest does not wait for it to finish.
                _ = Helpers.StartNewTask(
                    () =>
                {
                    try
                    {
                        var methodReturn = methodInfo.Invoke(this._messageHandler, [request]);
                        this.SendResponse(request, methodReturn);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Failed to create a task for handling message. Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name}");
                        this.SendError(request, ex);
                    }
                },
                    TaskCreationOptions.LongRunning);
            }

            try
            {
                // Runs even after a handler method was dispatched. A true result sends this return
                // value as a response and clears keepProcessing.
                if (this._messageHandler.TryPostProcessRequestMessage(request, out var returnValue))
                {
                    keepProcessing = false;
                    this.SendResponse(request, returnValue);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"PostProcessRequestMessage error. Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name}");
                this.SendError(request, ex);
            }

            // Reached only when no handler method matched and the post-process hook did not handle
            // the request.
            if (keepProcessing)
            {
                Tracer.Error($"Failed to process the message, returning a generic error response. Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name}");
                this.SendError(request, "Failed to process the message", ZalbevanErrorCodes.GenericError);
            }
        }

        #endregion Requests

        #region Responses

        public void ReceiveResponse(ZalbevanMessageResponse response)
        {
            var messageId = response.Id;
            Tracer.Trace($"ProcessResponseMessage Channel: {response.ChannelName}, Id: {response.Id}, Name: {response.Name}");

            // When a handle is claimed here, the finally block in SendAndReceive finds nothing
            // left to remove.
            if (messageId != 0)
            {
                if (this._waitHandles.TryRemove(messageId, out var waitHandle))
                {
                    // Stored before Set, so the woken SendAndReceive can remove it straight away.
                    this._responses.TryAdd(messageId, response);

                    // A thread is waiting for this response in SendAndReceive
                    waitHandle.Set();
                    return;
                }
            }
            else
            {
                Tracer.Error("Received a response message without a message id");
                return;
            }

            Tracer.Error($"No thread is waiting for the received response: {messageId}");

            // Runs when the response came too late or was never awaited, for example after
            // SendAndReceive timed out and removed its handle.
            this._messageHandler.TryPostProcessResponseMessage(response);
        }

        #endregion Responses

        #region Events

        public void ReceiveEvent(ZalbevanMessageEvent eventMessage)
        {
            Tracer.Trace($"ReceiveEvent Channel: {eventMessage.ChannelName}, Id: {eventMessage.Id}, Name: {eventMessage.Name}");

            // 1st try: give the message handler a change to pre process of the event message
            try
            {
                // When the pre-process hook returns true, the event stops here. When it throws,
                // the error is logged and processing goes on to the handler method.
                if (this._messageHandler.TryPreProcessEventMessage(eventMessage))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"PreProcessEventMessage error. Channel: {eventMessage.ChannelName}, Id: {eventMessage.Id}, Name: {eventMessage.Name}");
                this.SendError(eventMessage, ex);
            }

            // 2nd try: call the message handler's event method
            if (this.FindMethodInfo(eventMessage, typeof(ZalbevanMessageEvent), typeof(void), out var methodInfo))
            {
                _ = Helpers.StartNewTask(() =>
                {
                    try
                    {
                        _ = methodInfo.Invoke(this._messageHandler, [eventMessage]);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Failed to create a task for handling event. Channel: {eventMessage.ChannelName}, Id: {eventMessage.Id}, Name: {eventMessage.Name}");
                        this.SendError(eventMessage, ex);
                    }
                },
                TaskCreationOptions.LongRunning);
            }

            // 3rd try: Give the message handler change to post process the event message
            try
            {
                // Only a true result from the post-process hook ends the event quietly. Otherwise
                // the generic error below follows, even when a handler method was dispatched.
                if (this._messageHandler.TryPostProcessEventMessage(eventMessage))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"ProcessEventMessage: PostProcessEventMessage error. Channel: {eventMessage.ChannelName}, Id: {eventMessage.Id}, Name: {eventMessage.Name}");
                this.SendError(eventMessage, ex);
            }

            Tracer.Error($"Failed to process the event, returning a generic error response. Channel: {eventMessage.ChannelName}, Id: {eventMessage.Id}, Name: {eventMessage.Name}");
            this.SendError(eventMessage, "Failed to process the event", ZalbevanErrorCodes.GenericError);
        }

        #endregion Events

        #region Utilities

        private Boolean FindMethodInfo(ZalbevanMessageBase request, Type requestType, Type returnType, out MethodInfo methodInfo)
        {
            // Only public instance methods of the handler's runtime type are candidates.
            var methods = this._messageHandler.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
            methodInfo = methods.Where(x =>
            {
                var parameters = x.GetParameters();
                // The name is compared with EqualsNoCase. The parameter type and return type must
                // equal the given types exactly, so a method whose parameter is a derived or base
                // type does not match. If several methods match, the first one returned by
                // GetMethods is used.
                return x.Name.EqualsNoCase(request.Name)
                    && parameters.Length == 1
                    && requestType == parameters[0].ParameterType
                    && returnType == x.ReturnType;
            })
            .FirstOrDefault();

            if (null == methodInfo)
            {
                // SendError always returns false, so this reports "not found" after it has sent
                // the unsupported-message error.
                return this.SendError(request, $"Message '{request.Name}' is not supported", ZalbevanErrorCodes.UnsupportedMessage);
            }

            return true;
        }

        private Boolean SendError(ZalbevanMessageBase request, String message, ZalbevanErrorCodes errorCode)
        {
            var error = new ZalbevanMessageResponse(request, message, (Int32)errorCode);
            return this.SendError(request, error);
        }

        private Boolean SendError(ZalbevanMessageBase request, Exception ex)
        {
            // -1 is kept for any exception other than ZalbevanException.
            var errorCode = -1;
            // Reflection wraps handler exceptions; unwrapping gives the sender the handler's own
            // message and, for ZalbevanException, its error code instead of -1.
            if (ex is TargetInvocationException)
            {
                ex = ex.InnerException;
            }

            if (ex is ZalbevanException le)
            {
                errorCode = le.ErrorCode;
            }

            Tracer.Error(ex.Message, ex);
            var error = new ZalbevanMessageResponse(request, ex.Message, errorCode);
            return this.SendError(request, error);
        }

        private Boolean SendError(ZalbevanMessageBase request)
        {
            // Uses code -1 and a fixed message, without any details from the request.
            var error = new ZalbevanMessageResponse(request, "An error occurred", -1);
            return this.SendError(request, error);
        }

        private Boolean SendError(ZalbevanMessageBase request, ZalbevanMessageResponse error)
        {
            Tracer.Error("Returning error response: " + error.ErrorCode + ": " + error.ErrorMessage);

            // Request or else throws exception if is a response to event...
            if (ZalbevanMessageType.Request == request.MessageType)
            {
                this.Send(error);
            }
            return false;
        }

        private void SendResponse(ZalbevanMessageRequest request, Object returnValue)
        {
            // A null value or a boxed Boolean false counts as failure and becomes a generic error.
            // For example, a handler returning true produces a normal response that carries true.
            if (returnValue is null || returnValue is false)
            {
                Tracer.Error($"Received no valid return value for the message. Channel: {request.ChannelName}, Id: {request.Id}, Name: {request.Name}");
                this.SendError(request, "Internal error handling message", ZalbevanErrorCodes.GenericError);
                return;
            }

            var response = new ZalbevanMessageResponse(request, returnValue);
            this.Send(response);
        }

        #endregion Utilities
    }
}
