/*
 * Routes messages for one named channel between a send delegate and a ZalbevanMessageHandler.
 * SendAndReceive gives each outgoing request an increasing Id and registers a wait handle under
 * that Id. ReceiveResponse claims that handle, stores the response and signals it, and the waiting
 * call then takes the response out. Incoming requests and events pass through the handler's
 * pre-process hook, then a handler method found by reflection from the message name, then the
 * post-process hook. Stop sets a shared exit event that ends every pending wait, Start resets it,
 * and failures go back as error responses built by the SendError overloads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Zalbevan;
using Zalbevan.Service;

internal sealed class MessageChannel : IDisposable
{
    private readonly ZalbevanMessageHandler _messageHandler;

    private readonly MessageHandler _sendDelegate;

    private bool _started;

    private readonly String _channelName;

    /// <summary>
    /// Last request Id handed out, advanced only through Interlocked.Increment, so the first Id is
    /// 1 and ReceiveResponse can treat Id 0 as missing.
    /// </summary>
    private Int32 _messageId;

    /// <summary>
    /// Responses that ReceiveResponse parks here until the SendAndReceive call with the same Id
    /// removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Int32, ZalbevanMessageResponse> _messageResponses;

    /// <summary>
    /// Wait handles of SendAndReceive calls still waiting, keyed by request Id; whether an entry
    /// exists decides if a response goes to a waiter or to post-processing.
    /// </summary>
    private readonly ConcurrentDictionary<Int32, EventWaitHandle> _messageResponseWaiters;

    /// <summary>
    /// Manual-reset, so once Stop sets it every pending or later wait in SendAndReceive returns at
    /// once until Start resets it.
    /// </summary>
    private readonly EventWaitHandle _exitEvent;

    public String ChannelName => _channelName;

    public MessageChannel(String channelName, ZalbevanMessageHandler messageHandler, MessageHandler sendDelegate)
    {
        _messageResponses = new ConcurrentDictionary<Int32, ZalbevanMessageResponse>();
        
        _messageResponseWaiters = new ConcurrentDictionary<Int32, EventWaitHandle>();
        _exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        _channelName = channelName.CheckNullOrEmptyArgument("Service channel name");
        _messageHandler = messageHandler.CheckNullArgument(nameof(messageHandler));
        _sendDelegate = sendDelegate.CheckNullArgument(nameof(sendDelegate));
    }

    public void Dispose()
    {
        // Stop runs first so pending waits are released through the exit event while it is still
        // undisposed.
        this.Stop();
        _exitEvent.Dispose();
    }

    public Boolean Start()
    {
        if (_started)
        {
            return false;
        }

        // Without this reset, waits after a Stop and restart would end immediately on the
        // still-set exit event.
        _exitEvent.Reset();

        // The handler receives Send and SendAndReceive as its way to send messages and requests on
        // this channel.
        _messageHandler.Start(this.ChannelName, this.Send, this.SendAndReceive);
        _started = true;

        return true;
    }

    public Boolean Stop()
    {
        if (!_started)
        {
            return false;
        }

        _exitEvent.Set();

        _messageHandler.Stop();
        _started = false;

        return true;
    }

    public void ClientConnected(String clientId)
    {
        _messageHandler.ClientConnected(clientId);
    }

    public void ClientDisconnected(String clientId)
    {
        _messageHandler.ClientDisconnected(clientId);
    }

    public String GetClientType(String clientId)
    {
        return _messageHandler.GetClientType(clientId);
    }

    private Boolean Send(ZalbevanMessageBase message)
    {
        return _sendDelegate(message);
    }

    public Boolean SendAndReceive(ZalbevanMessageRequest request, out ZalbevanMessageResponse response)
    {
        response = null;

        var requestId = Interlocked.Increment(ref _messageId);
        Tracer.Trace($"SendAndReceive() Start. Id={requestId} Channel='{request.ChannelName}' Command='{request.Name}'");

        try
        {
            // The client thread will wait on this event until the request gets response.
            using var messageResponseWaiter = new EventWaitHandle(false, EventResetMode.ManualReset);

            // The entry must exist before Send: a response arriving earlier would find no waiter
            // and go to TryPostProcessResponseMessage instead.
            _messageResponseWaiters.TryAdd(requestId, messageResponseWaiter);

            request.Id = requestId;

            // Send service message
            if (!this.Send(request))
            {
                return false;
            }

            // Wait for respone (timeout)
            var waitHandleIndex = WaitHandle.WaitAny(new WaitHandle[] { _exitEvent, messageResponseWaiter }, _messageHandler.MessageTimeout);

            if (waitHandleIndex == 0)
            {
                Tracer.Warning($"Exit event received. RequestId={requestId}");

                return false;
            }

            // After a timeout the finally block removes the waiter, so a response that arrives
            // later is handed to TryPostProcessResponseMessage.
            if (WaitHandle.WaitTimeout == waitHandleIndex)
            {
                Tracer.Warning($"Request timeout. RequestId={requestId}");

                return false;
            }

            // ReceiveResponse stores the response before setting the handle, so after index 1 this
            // lookup normally finds it.
            if (!_messageResponses.TryRemove(requestId, out response))
            {
                Tracer.Warning($"Service response not received. RequestId={requestId}");
                
                return false;
            }

            Tracer.Verbose($"Response received. RequestId={requestId}");
            return true;
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "SendAndReceive() Exception");
        }
        finally
        {
            // Remove the event
            _messageResponseWaiters.TryRemove(requestId, out _);
        }

        return false;
    }

    public Boolean WaitsForResponse(Int32 messageId)
    {
        // True only while a SendAndReceive call for this Id has registered its handle and no
        // response or cleanup has removed it.
        return _messageResponseWaiters.ContainsKey(messageId);
    }

    /// <summary>
    /// Receives and handles a request message the service.
    /// </summary>
    public void ReceiveRequest(ZalbevanMessageRequest message)
    {
        Tracer.Trace($"ReceiveMessage() Start. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");

        try
        {
            // A request claimed by pre-processing gets its result sent and skips method lookup and
            // post-processing.
            if (_messageHandler.TryPreProcessRequestMessage(message, out var result))
            {
                SendResult(result);
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TryPreProcessRequestMessage() Exception. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");
            // A pre-processing exception ends handling after one error response.
            this.SendError(message, ex);
            return;
        }

        var responseSent = false;

        // The command methods return a wide range of objects.
        // It was difficult to design a clean interface for this 
        // without adding lots of complexity.
        if (this.FindMethodInfo(message, typeof(ZalbevanMessageRequest), typeof(Object), out var methodInfo))
        {
            // Set before the method runs because the reply, result or error, is sent from inside
            // the delegate.
            responseSent = true;
            Helpers.StartNewTask(() =>
            {
                try
                {
                    var requestResult = methodInfo.Invoke(_messageHandler, new ZalbevanMessageRequest[] { message });

                    SendResult(requestResult);
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"ReceiveMessage() Exception. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");
                    this.SendError(message, ex);
                }
            });
        }

        try
        {
            // Post-processing runs whether or not a method was found, so it can add its own
            // response.
            if (_messageHandler.TryPostProcessRequestMessage(message, out var result))
            {
                responseSent = true;
                SendResult(result);
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TryPostProcessRequestMessage() Exception. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");
            this.SendError(message, ex);
        }

        // Example: an unknown name with post-processing returning false sends a NotSupported error
        // from FindMethodInfo and then this GenericError one.
        if (!responseSent)
        {
            Tracer.Error($"No response for request. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");
            this.SendError(message, "Unhandled message", ZalbevanErrorCodes.GenericError);
        }

        void SendResult(Object value)
        {
            // Example: a handler returning null or false yields a "Request failed" error; true or
            // any other object is sent as a success response carrying that value.
            if (value is null || (value is Boolean success && !success))
            {
                Tracer.Error($"Request handler returned no result. ChannelName='{message.ChannelName}' Id={message.Id} Command='{message.Name}'");
                this.SendError(message, "Request failed", ZalbevanErrorCodes.GenericError);
                return;
            }

            this.Send(new ZalbevanMessageResponse(message, value));
        }
    }

    /// <summary>
    /// Receives and handles a response message from the client.
    /// </summary>
    public void ReceiveResponse(ZalbevanMessageResponse response)
    {
        var messageId = response.Id;
        Tracer.Trace($"ReceiveRequestResponse() Start. ChannelName='{response.ChannelName}' Id={response.Id} Command='{response.Name}'");

        // Ids from SendAndReceive start at 1, so 0 cannot match a waiter.
        if (messageId == 0)
        {
            Tracer.Error("Response message ID missing.");
            return;
        }

        // Signal the waiting thread
        if (_messageResponseWaiters.TryRemove(messageId, out var waiter))
        {
            // Mark the response as received, so thread sending the request knows to stop waiting
            _messageResponses.TryAdd(messageId, response);

            // Signal the waiting thread
            waiter.Set();
            return;
        }

        Tracer.Error($"No response event found. RequestMessageId={messageId}");

        // Responses with no waiter, such as ones arriving after a timeout, go to the handler
        // instead.
        _messageHandler.TryPostProcessResponseMessage(response);
    }

    /// <summary>
    /// Receives and handles an event message from the client.
    /// </summary>
    public void ReceiveEvent(ZalbevanMessageEvent @event)
    {
        Tracer.Trace($"ReceivedEvent() Start. ChannelName='{@event.ChannelName}' Id={@event.Id} Command='{@event.Name}'");

        try
        {
            if (_messageHandler.TryPreProcessEventMessage(@event))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TryPreProcessEventMessage() Exception. ChannelName='{@event.ChannelName}' Id={@event.Id} Command='{@event.Name}'");
            // Unlike ReceiveRequest, a pre-processing exception does not stop handling; lookup and
            // post-processing still run.
            this.SendError(@event, ex);
        }

        // Find the correct method to handle this event.

        if (this.FindMethodInfo(@event, typeof(ZalbevanMessageEvent), typeof(void), out var methodInfo))
        {
            Helpers.StartNewTask(() =>
            {
                try
                {
                    methodInfo.Invoke(_messageHandler, new ZalbevanMessageEvent[] { @event });
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"ProcessEventMessage() Exception. ChannelName='{@event.ChannelName}' Id={@event.Id} Command='{@event.Name}'");
                    this.SendError(@event, ex);
                }
            });
        }

        try
        {
            if (_messageHandler.TryPostProcessEventMessage(@event))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TryPostProcessEventMessage() Exception. ChannelName='{@event.ChannelName}' Id={@event.Id} Command='{@event.Name}'");
            this.SendError(@event, ex);
        }

        // Reached whenever TryPostProcessEventMessage returns false or throws.
        Tracer.Error($"No event handler found. ChannelName='{@event.ChannelName}' Id={@event.Id} Command='{@event.Name}'");
        this.SendError(@event, "No event handler found", ZalbevanErrorCodes.GenericError);
    }

    private Boolean FindMethodInfo(ZalbevanMessageBase message, Type parameterType, Type returnType, out MethodInfo methodInfo)
    {
        var methods = _messageHandler.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        // Only public and non-public instance methods of the handler's runtime type are searched,
        // and the first match wins.
        methodInfo = methods.Where(entry => entry.Name.EqualsNoCase(message.Name) && (entry.GetParameters().Length == 1) && (parameterType == entry.GetParameters()[0].ParameterType) && (returnType == entry.ReturnType)).FirstOrDefault();

        if (methodInfo is not null)
        {
            return true;
        }

        // SendError returns false, so this both sends the NotSupported error and reports that
        // nothing matched.
        return this.SendError(message, $"No handler '{message.Name}'", ZalbevanErrorCodes.NotSupported);
    }

    private Boolean SendError(ZalbevanMessageBase request, String errorMessage, ZalbevanErrorCodes errorCode)
    {
        var response = new ZalbevanMessageResponse(request, errorMessage, (Int32)errorCode);
        return this.SendError(request, response);
    }

    private Boolean SendError(ZalbevanMessageBase request, Exception ex)
    {
        var errorCode = (Int32)ZalbevanErrorCodes.GenericError;

        // MethodInfo.Invoke wraps a handler's exception in TargetInvocationException; unwrapping
        // sends the handler's own message and code.
        if (ex is TargetInvocationException targetInvocationException)
        {
            ex = targetInvocationException.InnerException;
        }

        // Use svc error code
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
        var response = new ZalbevanMessageResponse(request, "Error processing message", (Int32)ZalbevanErrorCodes.GenericError);
        return this.SendError(request, response);
    }

    private Boolean SendError(ZalbevanMessageBase request, ZalbevanMessageResponse response)
    {
        Tracer.Error($"Sending error response. Code: {response.ErrorCode}. {response.ErrorMessage}");

        // Do NOT send error responses for events.
        // Error responses as a result of an event will generate an endless loop of events.
        if (request.MessageType == ZalbevanMessageType.Request)
        {
            this.Send(response);
        }

        // The constant false lets callers return the result of SendError as their own failure
        // value.
        return false;
    }
}
