/*
 * Routes JSON messages between named channels and a transport that a subclass supplies through the
 * abstract SendMessage. Incoming bytes enter through MessageReceived and are decoded as UTF-8.
 * They are parsed once as ZalbevanMessageBase to choose a route, then parsed again as a request,
 * response or event and handed to the EndpointContext registered under that channel name. Outgoing
 * messages from endpoints come back through the private Send callback, which serializes, encodes
 * and forwards them. On a server instance, StartChannels enables optional per-message logging into
 * a WebSocket folder under the trace log directory, and the logging flag follows Tracer's
 * LoggingEnabledChanged event until StopChannels unsubscribes.
 */
#nullable enable

namespace Zalbevan.Service;

using System;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// The constructor is private protected, so only types in this assembly can derive from this class
/// and supply the transport.
/// </summary>
public abstract class ZalbevanMessageSender : IDisposable
{
    /// <summary>
    /// Set once in the constructor. Only a server instance reads the logging settings, subscribes
    /// to the Tracer event or writes log files.
    /// </summary>
    private readonly bool _isServer;
    private readonly DictionaryNoCase<EndpointContext> _endpoints = [];

    private bool _websocketLoggingEnabled;
    /// <summary>
    /// Stays unset until StartChannels runs on a server. It is only read when
    /// _websocketLoggingEnabled is true, which only the server paths can set.
    /// </summary>
    private string _websocketLogFileDirectory = null!;

    private bool _isDisposed;

    private protected ZalbevanMessageSender(bool isServer)
        => this._isServer = isServer;

    /// <summary>
    /// Returns false if any step throws, including an endpoint's Start. Endpoints started before
    /// the failure stay started, and message logging is switched off.
    /// </summary>
    protected bool StartChannels()
    {
        try
        {
            Tracer.Warning($"InitialiseMessagingServer {this._isServer}");

            if (this._isServer)
            {
                this._websocketLoggingEnabled = Tracer.IsWebSocketLoggingEnabled();
                this._websocketLogFileDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "WebSocket");

                // Clears files from earlier sessions so the folder only holds traffic from this
                // run.
                IoHelpers.DeleteDirectory(this._websocketLogFileDirectory);

                Tracer.LoggingEnabledChanged += this.OnLoggingEnabledChanged;
            }

            this.ForEachEndpoint(ctx => ctx.Start());

            Tracer.Warning($"InitialiseMessagingServer: Channels: {this._endpoints.Count}");
            return true;
        }
        catch(Exception exception)
        {
            Tracer.Warning(exception, $"InitialiseMessagingServer {this._isServer}: Exception");
            this._websocketLoggingEnabled = false;
        }

        return false;
    }

    protected bool StopChannels()
        => this.StopChannels(true);

    [EditorBrowsable(EditorBrowsableState.Never)]
    protected bool StopChannels(bool removeEndpoints)
    {
        Tracer.Warning($"TerminateMessagingServer: Channels: {this._endpoints.Count} isServer: {this._isServer} removeEndpoints: {removeEndpoints}");

        if(this._isServer)
        {
            Tracer.LoggingEnabledChanged -= this.OnLoggingEnabledChanged;
        }

        this.ForEachEndpoint(ctx => ctx.Stop());

        if(removeEndpoints)
        {
            this._endpoints.Clear();
        }

        Tracer.Warning($"TerminateMessagingServer: Channels: {this._endpoints.Count}");
        return true;
    }

    public bool AddChannel(ZalbevanMessageHandler handler)
        => this.AddChannel(handler.ChannelName, handler);

    /// <summary>
    /// The endpoint is started at once, whether or not StartChannels has run. A second call with
    /// the same name replaces the stored entry.
    /// </summary>
    public bool AddChannel(string channelName, ZalbevanMessageHandler handler)
    {
        channelName.CheckNullOrEmptyArgument(nameof(channelName));
        handler.CheckNullArgument(nameof(handler));

        // Passing this.Send as the outgoing callback means every message an endpoint sends goes
        // through JSON serialization, UTF-8 encoding and file logging.
        var endpoint = new EndpointContext(channelName, handler, this.Send);
        endpoint.Start();
        this._endpoints[channelName] = endpoint;
        return true;
    }

    /// <summary>
    /// Returns false and logs an error when no endpoint is registered under the name. Otherwise it
    /// stops the endpoint before removing it.
    /// </summary>
    public bool RemoveChannel(string channelName)
    {
        channelName.CheckNullOrEmptyArgument(nameof(channelName));

        if(!this.TryGetEndpoint(channelName, out var endpoint))
        {
            Tracer.Error($"Channel '{channelName}' doesn't exist.");
            return false;
        }

        endpoint.Stop();

        this._endpoints.Remove(channelName);
        return true;
    }

    private bool TryGetEndpoint(string channelName, out EndpointContext endpoint)
        => this._endpoints.TryGetValueSafe(channelName, out endpoint);

    private void ForEachEndpoint(Action<EndpointContext> action)
        => this._endpoints.ForEachValue(action);

    /// <summary>
    /// Connection changes are broadcast to every endpoint, not to a single channel, because the
    /// transport reports them without a channel name.
    /// </summary>
    protected void ClientConnected(string clientId)
    {
        this.WriteMessageToFile(clientId, true);
        this.ForEachEndpoint(ctx => ctx.ClientConnected(clientId));
    }

    protected void ClientDisconnected(string clientId)
    {
        this.WriteMessageToFile(clientId, false);
        this.ForEachEndpoint(ctx => ctx.ClientDisconnected(clientId));
    }

    /// <summary>
    /// Exceptions are caught and traced, so a faulty message or handler never reaches the calling
    /// transport.
    /// </summary>
    protected void MessageReceived(string clientId, string channelName, byte[] messageBytes)
    {
        try
        {
            if(!this.TryGetEndpoint(channelName, out var endpoint))
            {
                Tracer.Error($"Channel '{channelName}' doesn't exist.");
                return;
            }

            // A message that is not valid UTF-8 or not valid JSON is dropped with an error, and
            // nothing is sent back.
            if(!messageBytes.TryDecodeUtf8String(out var messageString)
                || !this.TryDeserializeJsonObject<ZalbevanMessageBase>(messageString, out var messageBase))
            {
                Tracer.Error("The received message is malformed");
                return;
            }

            Tracer.Verbose($"MessageReceived: MessageType: {messageBase.MessageType} Id: {messageBase.Id} Name: {messageBase.Name} Channel: {channelName} ClientId: {clientId}");

            this.WriteMessageToFile(channelName, messageBase.Id, messageBase.Name, messageString, true);

            switch(messageBase.MessageType)
            {
                // When the type is unset it is inferred from the id. Id 0 is an event. An id that
                // this endpoint is waiting on is a response, and any other id is a request. For
                // example, id 7 after this endpoint sent request 7 goes to HandleResponse, while
                // id 7 from a client goes to HandleRequest.
                case ZalbevanMessageType.None:
                    if(messageBase.Id == 0)
                    {
                        this.HandleEvent(channelName, endpoint, clientId, messageString);
                    }
                    else if(endpoint.WaitsForResponse(messageBase.Id))
                    {
                        this.HandleResponse(channelName, endpoint, clientId, messageString);
                    }
                    else
                    {
                        this.HandleRequest(channelName, endpoint, clientId, messageString);
                    }
                    break;

                case ZalbevanMessageType.Request:
                    this.HandleRequest(channelName, endpoint, clientId, messageString);
                    break;

                case ZalbevanMessageType.Event:
                    this.HandleEvent(channelName, endpoint, clientId, messageString);
                    break;

                case ZalbevanMessageType.Response:
                    this.HandleResponse(channelName, endpoint, clientId, messageString);
                    break;

                default:
                    Tracer.Error($"Unknown message type: {messageBase.MessageType}");
                    break;
            }
        }
        catch(Exception exception)
        {
            Tracer.Error(exception, "Could not handle incoming data");
        }
    }

    /// <summary>
    /// ClientId, ClientType and ChannelName are filled from the transport and the routing lookup,
    /// overwriting any values in the payload. If the full request shape fails to parse, an error
    /// response is sent instead.
    /// </summary>
    private void HandleRequest(string channelName, EndpointContext endpoint, string clientId, string messageString)
    {
        if(this.TryDeserializeJsonObject<ZalbevanMessageRequest>(messageString, out var message))
        {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;

            endpoint.ReceiveRequest(message);
        }
        else
        {
            var response = new ZalbevanMessageResponse(null, "Invalid message structure", false);
            this.Send(response);
        }
    }

    private void HandleResponse(string channelName, EndpointContext endpoint, string clientId, string messageString)
    {
        if(this.TryDeserializeJsonObject<ZalbevanMessageResponse>(messageString, out var message))
        {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;

            endpoint.ReceiveResponse(message);
        }
        else
        {
            var response = new ZalbevanMessageResponse(null, "Invalid message structure", false);
            this.Send(response);
        }
    }

    private void HandleEvent(string channelName, EndpointContext endpoint, string clientId, string messageString)
    {
        if(this.TryDeserializeJsonObject<ZalbevanMessageEvent>(messageString, out var message))
        {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;

            endpoint.ReceiveEvent(message);
        }
        else
        {
            var response = new ZalbevanMessageResponse(null, "Invalid message structure", false);
            this.Send(response);
        }
    }

    /// <summary>
    /// The message is written to the log file only after the transport reports success. Any failure
    /// in serialization, encoding or sending returns false with a warning.
    /// </summary>
    private bool Send(ZalbevanMessageBase message)
    {
        if(this.TrySerializeJsonObject(message, out var messageString) && messageString.TryEncodeUtf8String(out var messageBytes))
        {
            if(this.SendMessage(message, messageBytes))
            {
                this.WriteMessageToFile(message.ChannelName, message.Id, message.Name, messageString, false);

                Tracer.Verbose($"Send: Id: {message.Id} Name: {message.Name}");

                return true;
            }
        }

        Tracer.Warning($"Send: Failed to send message: Id: {message?.Id} Name: {message?.Name}");
        return false;
    }

    /// <summary>
    /// Refuses to call the transport when the message has no channel name or no bytes, and logs
    /// what was present.
    /// </summary>
    private bool SendMessage(ZalbevanMessageBase message, byte[] messageBytes)
    {
        if(string.IsNullOrEmpty(message?.ChannelName) || messageBytes == null)
        {
            Tracer.Error($"SendMessage: ClientId: '{message?.ClientId}' Channel: '{message?.ChannelName}' messageBytes: {messageBytes?.Length}");
            return false;
        }

        return this.SendMessage(message.ClientId, message.ChannelName, messageBytes);
    }

    /// <summary>
    /// Implemented by the subclass to deliver the bytes to the client and channel. Its return value
    /// decides whether Send counts the message as sent.
    /// </summary>
    protected abstract bool SendMessage(string clientId, string channelName, byte[] message);

    /// <summary>
    /// Only a change from off to on clears the folder, so each logging session starts empty, and a
    /// repeated "on" keeps the files already written.
    /// </summary>
    private void OnLoggingEnabledChanged(object? sender, LoggingEnabledChangedEventArgs e)
    {
        if(!this._isServer)
        {
            return;
        }

        var wasEnabled = this._websocketLoggingEnabled;
        this._websocketLoggingEnabled = Tracer.IsWebSocketLoggingEnabled();

        if(this._websocketLoggingEnabled && !wasEnabled)
        {
            IoHelpers.DeleteDirectory(this._websocketLogFileDirectory); // Delete old files when we start this
        }
    }

    /// <summary>
    /// Received messages are tagged ToPlugin and sent ones ToServer. The file goes in a subfolder
    /// named after the sanitized channel, for example "&lt;time&gt;-42-GetStatus-ToPlugin.txt".
    /// </summary>
    private void WriteMessageToFile(string channelName, int messageId, string messageName, string messageString, bool toPlugin)
    {
        if(!this._websocketLoggingEnabled)
        {
            return;
        }

        var fileDirectory = this._websocketLogFileDirectory;

        var fileName = $"{Tracer.GetDateTime()}-{messageId}-{ToFileNamePart(messageName)}-{(toPlugin ? "ToPlugin" : "ToServer")}.txt";

        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fileDirectory));
        var filePath = Path.GetFullPath(Path.Combine(baseDirectory, ToFileNamePart(channelName), fileName));

        // Slashes are already replaced, but a channel named ".." passes sanitizing unchanged and
        // would resolve to the parent of the log folder. Such paths fail this prefix check and are
        // skipped with a warning.
        if(!filePath.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            Tracer.Warning($"WriteMessageToFile: Channel: '{channelName}' Id: {messageId} is outside the log directory");
            return;
        }

        IoHelpers.WriteTextFile(filePath, messageString);
    }

    /// <summary>
    /// Replaces both slash kinds and every character the platform forbids in file names with an
    /// underscore, so "a/b\c" becomes "a_b_c". Null becomes an empty string and an empty string is
    /// returned as is.
    /// </summary>
    private static string ToFileNamePart(string? value)
    {
        if(string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();

        for(var i = 0; i < chars.Length; i++)
        {
            if(chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalidChars, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Connection events are written directly in the log folder, not in a channel subfolder, with
    /// the client id as the file content.
    /// </summary>
    private void WriteMessageToFile(string clientId, bool isConnection)
    {
        if(!this._websocketLoggingEnabled)
        {
            return;
        }

        var fileDirectory = this._websocketLogFileDirectory;

        var fileName = $"{Tracer.GetDateTime()}-{(isConnection ? "Connect" : "Disconnect")}-{ToFileNamePart(clientId)}.txt";

        IoHelpers.WriteTextFile(Path.Combine(fileDirectory, fileName), clientId);
    }

    /// <summary>
    /// Serialization exceptions are logged and turned into a false result with a null string, so
    /// Send can report failure without throwing.
    /// </summary>
    private bool TrySerializeJsonObject(object message, out string messageString)
    {
        try
        {
            messageString = JsonConvert.SerializeObject(message, MessageJsonSerializerSettings.This);
            return true;
        }
        catch(Exception exception)
        {
            Tracer.Warning(exception, "SerializeMessage threw");
            messageString = null!;
            return false;
        }
    }

    /// <summary>
    /// Parse errors are logged at error level and return false with a default value, which
    /// MessageReceived and the Handle methods use to reject the message.
    /// </summary>
    private bool TryDeserializeJsonObject<T>(string messageString, out T message)
    {
        try
        {
            message = JsonConvert.DeserializeObject<T>(messageString, MessageAnyObjectJsonSerializerSettings.This)!;
            return true;
        }
        catch(Exception exception)
        {
            Tracer.Error(exception, $"DeserializeObjectSafe threw Type: {typeof(T).FullName}");
            message = default!;
            return false;
        }
    }

    /// <summary>
    /// Empty hook for subclasses. It is called with true at most once, from the public Dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Only the first call runs Dispose(true); later calls only suppress finalization. Channels are
    /// not stopped here.
    /// </summary>
    public void Dispose()
    {
        if(!this._isDisposed)
        {
            this.Dispose(true);
            this._isDisposed = true;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Each settings class builds one shared instance lazily on first use. It turns type-name
    /// handling off, so no type metadata is written on send or acted on when reading.
    /// </summary>
    private class MessageJsonSerializerSettings : ZalbevanJsonSerializerSettings
    {
        public static MessageJsonSerializerSettings This => Lazy.Value;

        public MessageJsonSerializerSettings()
            => this.TypeNameHandling = TypeNameHandling.None;

        private static readonly Lazy<MessageJsonSerializerSettings> Lazy = new();
    }

    private class MessageAnyObjectJsonSerializerSettings : AnyObjectJsonSerializerSettings
    {
        public static MessageAnyObjectJsonSerializerSettings This => Lazy.Value;

        public MessageAnyObjectJsonSerializerSettings()
            => this.TypeNameHandling = TypeNameHandling.None;

        private static readonly Lazy<MessageAnyObjectJsonSerializerSettings> Lazy = new();
    }
}
