/*
 * Connects one message handler to an outgoing send delegate, in both directions. Outgoing requests
 * get a fresh id and a wait handle registered under that id before they are sent. The caller then
 * blocks until ReceiveResponse stores the matching response and signals the handle, the timeout
 * passes, or Stop sets the shared stop event. Incoming requests and events go through the
 * handler's pre-processing, then a public method on the handler matched by name and run on a
 * separate task, then post-processing. Failures become error responses, but only for requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;

using Zalbevan.Service;

namespace Zalbevan
{
    using System.Runtime.CompilerServices;
    /// <summary>
    /// Returns whether the message was handed over; SendAndReceive treats false as failure and does
    /// not wait.
    /// </summary>
    public delegate bool SendMessageHandler(ZalbevanMessageBase message);

    internal sealed class ZalbevanMessageChannel : IDisposable
    {
        private readonly ZalbevanMessageHandler _handler;
        private readonly SendMessageHandler _sender;

        /// <summary>
        /// Makes a repeated Start or Stop return false without touching the handler or the stop
        /// event.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Advanced only through Interlocked.Increment, so concurrent senders get distinct ids and
        /// the first id issued is 1, never 0.
        /// </summary>
        private Int32 _requestId;
        /// <summary>
        /// Filled by ReceiveResponse just before it signals the waiter, and emptied by
        /// SendAndReceive once it wakes.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, ZalbevanMessageResponse> _responses;
        /// <summary>
        /// An id is present from just before its request is sent until ReceiveResponse takes it or
        /// SendAndReceive's finally block removes it.
        /// </summary>
        private readonly ConcurrentDictionary<Int32, EventWaitHandle> _waiters;
        /// <summary>
        /// Manual reset, so one Set wakes every pending SendAndReceive and keeps later waits from
        /// blocking until Start resets it.
        /// </summary>
        private readonly EventWaitHandle _stopEvent;

        #region Properties

        public String ChannelName { get; }

        #endregion

        #region Constructors

        public ZalbevanMessageChannel(String channelName, ZalbevanMessageHandler messageHandler, SendMessageHandler messageSendHandler)
        {
            this._responses = new ConcurrentDictionary<Int32, ZalbevanMessageResponse>();
            this._waiters = new ConcurrentDictionary<Int32, EventWaitHandle>();
            this._stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            this.ChannelName = channelName.CheckNullOrEmptyArgument(nameof(channelName));

            this._handler = messageHandler.CheckNullArgument(nameof(messageHandler));
            this._sender = messageSendHandler.CheckNullArgument(nameof(messageSendHandler));
        }

        public void Dispose()
        {
            // Stop runs first so pending waits are woken by the stop event before that handle is
            // disposed.
            this.Stop();

            this._stopEvent.Dispose();
        }

        #endregion

        #region Start/Stop

        public Boolean Start()
        {
            if (this._started)
            {
                return false;
            }

            // Clears a signal left by an earlier Stop, which would otherwise end every wait in the
            // new run at once.
            this._stopEvent.Reset();

            // The handler gets this channel's Send and SendAndReceive to send its own messages.
            this._handler.Start(this.ChannelName, this.Send, this.SendAndReceive);

            this._started = true;

            return true;
        }

        public Boolean Stop()
        {
            if (!this._started)
            {
                return false;
            }

            // Set before the handler stops, so callers blocked in SendAndReceive return false
            // instead of waiting out the timeout.
            this._stopEvent.Set();

            this._handler.Stop();

            this._started = false;

            return true;
        }

        #endregion

        #region Client

        public void ClientConnected(String clientId) => this._handler.ClientConnected(clientId);

        public void ClientDisconnected(String clientId) => this._handler.ClientDisconnected(clientId);

        public String GetClientType(String clientId) => this._handler.GetClientType(clientId);

        #endregion

        #region Message Processing

        private Boolean Send(ZalbevanMessageBase message) => this._sender(message);

        /// <summary>
        /// Returns true only when a response with the same id arrived before the timeout and before
        /// Stop; the response stays null otherwise.
        /// </summary>
        public Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
        {
            response = null;

            var requestId = Interlocked.Increment(ref this._requestId);

            Tracer.Trace($"Sending '{request.Name}' request to channel '{request.ChannelName}' with RequestId '{requestId}'");

            try
            {
                // The inner finally runs before this using disposes the handle, so the id leaves
                // _waiters before its handle is disposed.
                using var waiter = new EventWaitHandle(false, EventResetMode.ManualReset);
                try
                {
                    // Prepare the notification before sending the request
                    this._waiters.TryAdd(requestId, waiter);

                    // Send the message to the plugin
                    request.Id = requestId;
                    // A failed send still goes through the finally block, which removes the
                    // registered waiter.
                    if (!this.Send(request))
                    {
                        return false;
                    }

                    // Wait for the waiter to be set imply the response is available
                    var signalledIndex = WaitHandle.WaitAny(new WaitHandle[] { this._stopEvent, waiter }, this._handler.MessageTimeout);
                    // The stop event is at index 0, and WaitAny returns the lowest signalled
                    // index, so a stop wins even when the response has also arrived.
                    if (signalledIndex == 0)
                    {
                        // The service has stopped, discard the response
                        Tracer.Warning($"The service has stopped while waiting for response '{requestId}'");
                        return false;
                    }

                    if (signalledIndex == WaitHandle.WaitTimeout)
                    {
                        // No response arrived in time
                        Tracer.Warning($"Timeout waiting for response '{requestId}'");
                        return false;
                    }

                    // Reached only after the waiter was signalled, and ReceiveResponse stores the
                    // response before signalling, so normally this finds it.
                    if (!this._responses.TryRemove(requestId, out response))
                    {
                        Tracer.Warning($"Found no response '{requestId}' in the cache");
                        return false;
                    }

                    Tracer.Verbose($"Successfully received response '{requestId}'");
                    return true;
                }
                finally
                {
                    this._waiters.TryRemove(requestId, out _);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the send delegate, is logged and ends in
                // a false return.
                Tracer.Error(ex, $"Failed to send request message and wait for response");
            }

            return false;
        }

        /// <summary>
        /// True only between the waiter's registration and its removal by ReceiveResponse or by the
        /// timeout or stop path.
        /// </summary>
        public Boolean WaitsForResponse(Int32 receivedRequestId) => this._waiters.ContainsKey(receivedRequestId);

        public void ReceiveRequest(ZalbevanMessageRequest request)
        {
            Tracer.Trace($"Received '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}'");

            // Default errorMessage to not have been handled
            var notHandled = true;
            try
            {
                // A true pre-processing result sends that result as the response and skips
                // dispatch and post-processing; if it throws, an error is sent and nothing more is
                // done.
                if (this._handler.TryPreProcessRequestMessage(request, out var result))
                {
                    this.SendResponse(request, result);
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed in handler pre-processing the '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}'");
                this.SendError(request, ex);
                return;
            }

            // Needs a public instance method named like the request, ignoring case, taking one
            // ZalbevanMessageRequest and returning Object. If none matches, FindMethodInfo has
            // already sent a RequestError.
            if (this.FindMethodInfo(request, typeof(ZalbevanMessageRequest), typeof(Object), out var methodInfo))
            {
                // Set before the task runs, because the task's outcome is reported by that task
                // and not awaited here.
                notHandled = false;
                // Handle the message asynchronously
                Helpers.StartNewTask(() =>
                {
                    try
                    {
                        // Invoke the method
                        var result = methodInfo.Invoke(this._handler, [request]);
                        this.SendResponse(request, result);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Failed processing the '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}'");
                        // Exceptions from Invoke arrive wrapped in TargetInvocationException,
                        // which SendError unwraps to get the handler's message and code.
                        this.SendError(request, ex);
                    }
                });
            }

            try
            {
                // Runs right after dispatch is queued, possibly while the handler method is still
                // running on its task.
                if (this._handler.TryPostProcessRequestMessage(request, out var result))
                {
                    notHandled = false;
                    this.SendResponse(request, result);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed in handler post-processing the '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}'");
                this.SendError(request, ex);
            }

            // Remains true only when no handler method matched and post-processing returned false.
            if (notHandled)
            {
                Tracer.Error($"The '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}' has not been handled");
                this.SendError(request, "The request has not been handled", ZalbevanErrorCodes.GenericError);
            }
        }

        /// <summary>
        /// A null result or false becomes a "request has failed" error; true or any other object is
        /// sent as a normal response. For example, true is sent as the result, and false produces
        /// GenericError.
        /// </summary>
        private void SendResponse(ZalbevanMessageRequest request, Object result)
        {
            if (result != null)
            {
                if (!(result is Boolean boolResult) || boolResult)
                {
                    var response = new ZalbevanMessageResponse(request, result);
                    this.Send(response);
                    return;
                }
            }

            Tracer.Error($"The '{request.Name}' request from channel '{request.ChannelName}' with RequestId '{request.Id}' has failed");
            this.SendError(request, "The request has failed", ZalbevanErrorCodes.GenericError);
        }

        public void ReceiveResponse(ZalbevanMessageResponse response)
        {
            Tracer.Trace($"Received '{response.Name}' response from channel '{response.ChannelName}' with RequestId '{response.Id}'");

            var requestId = response.Id;
            // SendAndReceive never issues id 0, so a zero id cannot match a pending request.
            if (requestId == 0)
            {
                Tracer.Error($"Received a message with an invalid RequestId '0'");
                return;
            }

            // Find the waiter
            if (this._waiters.TryRemove(requestId, out var waiter))
            {
                // Add response to cache
                this._responses.TryAdd(requestId, response);

                // Signal the message
                waiter.Set();

                // All done
                return;
            }

            // Reached for ids with no waiter, such as a response arriving after its request timed
            // out or was stopped, since those paths already removed the waiter.
            Tracer.Error($"Received response for un-expected request with id '{requestId}'");
            this._handler.TryPostProcessResponseMessage(response);
        }

        /// <summary>
        /// Follows the same pipeline as ReceiveRequest, but the handler method must return void and
        /// nothing is sent on success. Error calls here only log, because SendError sends responses
        /// only for requests.
        /// </summary>
        public void ReceiveEvent(ZalbevanMessageEvent requestEvent)
        {
            Tracer.Trace($"Received '{requestEvent.Name}' event from channel '{requestEvent.ChannelName}' with RequestId '{requestEvent.Id}'");

            try
            {
                if (this._handler.TryPreProcessEventMessage(requestEvent))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed in handler pre-processing the '{requestEvent.Name}' event from channel '{requestEvent.ChannelName}' with RequestId '{requestEvent.Id}'");
                this.SendError(requestEvent, ex);
            }

            if (this.FindMethodInfo(requestEvent, typeof(ZalbevanMessageEvent), typeof(void), out var methodInfo))
            {
                // Handle the message asynchronously
                Helpers.StartNewTask(() =>
                {
                    try
                    {
                        // Invoke the method
                        methodInfo.Invoke(this._handler, [requestEvent]);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Failed processing the '{requestEvent.Name}' event from channel '{requestEvent.ChannelName}' with RequestId '{requestEvent.Id}'");
                        this.SendError(requestEvent, ex);
                    }
                });
            }

            try
            {
                // Only a true post-processing result counts as handled; otherwise the event is
                // logged and reported as not handled.
                if (this._handler.TryPostProcessEventMessage(requestEvent))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed in handler post-processing the '{requestEvent.Name}' event from channel '{requestEvent.ChannelName}' with RequestId '{requestEvent.Id}'");
                this.SendError(requestEvent, ex);
            }
            Tracer.Error($"The '{requestEvent.Name}' event from channel '{requestEvent.ChannelName}' with RequestId '{requestEvent.Id}' has not been handled");
            this.SendError(requestEvent, "The event has not been handled", ZalbevanErrorCodes.GenericError);
        }

        private Boolean FindMethodInfo(ZalbevanMessageBase request, Type expectedArgumentType, Type expectedReturnType, out MethodInfo methodInfo)
        {
            methodInfo = null;

            // The name match is done by the filter below, so these flags only select public
            // instance methods.
            var methods = this._handler.GetType().GetMethods(BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            // GetMethods order decides which method wins when several match; overloads with other
            // signatures are skipped.
            methodInfo = methods.Where(method =>
            {
                if (!method.Name.EqualsNoCase(request.Name))
                {
                    return false;
                }

                var parameters = method.GetParameters();
                if (parameters.Length != 1)
                {
                    return false;
                }

                if (expectedArgumentType != parameters[0].ParameterType)
                {
                    return false;
                }

                if (expectedReturnType != method.ReturnType)
                {
                    return false;
                }

                return true;
            }).FirstOrDefault();

            if (methodInfo != null)
            {
                return true;
            }

            // SendError always returns false, so a miss reports RequestError to the sender and
            // returns false.
            return this.SendError(request, $"Failed to find handler method '{request.Name}'", ZalbevanErrorCodes.RequestError);
        }

        private Boolean SendError(ZalbevanMessageBase request, String errorMessage, ZalbevanErrorCodes errorCode)
        {
            var response = new ZalbevanMessageResponse(request, errorMessage, (Int32)errorCode);
            return this.SendError(request, response);
        }

        private Boolean SendError(ZalbevanMessageBase request, Exception ex)
        {
            // Kept as -1 unless the unwrapped exception is an ZalbevanException carrying its own
            // code.
            var errorCode = -1;

            // Attempt to get error code from inner exception
            if (ex is TargetInvocationException)
            {
                ex = ex.InnerException;
            }

            if (ex is ZalbevanException zalbevanException)
            {
                errorCode = zalbevanException.ErrorCode;
            }

            Tracer.Error(ex.Message, ex);

            var response = new ZalbevanMessageResponse(request, ex.Message, errorCode);
            return this.SendError(request, response);
        }

        private Boolean SendError(ZalbevanMessageBase request)
        {
            // Uses a fixed message with code -1.
            const String errorMessage = "No errorMessage specified";
            var errorCode = -1;

            var response = new ZalbevanMessageResponse(request, errorMessage, errorCode);
            return this.SendError(request, response);
        }

        /// <summary>
        /// Always returns false, so callers can return its result straight away as a failure.
        /// </summary>
        private Boolean SendError(ZalbevanMessageBase request, ZalbevanMessageResponse response)
        {
            Tracer.Error($"Sending error response '{response.ErrorMessage}' with code '{response.ErrorCode}'");
            // Only requests expect a response
            if (request.MessageType == ZalbevanMessageType.Request)
            {
                this.Send(response);
            }

            return false;
        }

        #endregion
    }
}
