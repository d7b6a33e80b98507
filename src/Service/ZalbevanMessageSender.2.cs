/*
 * Routes JSON messages between connected clients and named message channels, and can also write
 * each message to disk. A derived class starts and stops the channels, reports client connects,
 * disconnects and raw incoming bytes, and supplies the transport through the abstract SendMessage.
 * Each MessageChannel is stored by channel name and is given this class's Send as its outgoing
 * path. Incoming bytes are decoded as UTF-8 and parsed once as a base message to choose request,
 * response or event handling, then parsed again as the concrete type. Outgoing messages are
 * serialized, checked against a 16 MiB limit and handed to the transport, and file logging can
 * only turn on when useWebSocketMTFix is set.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;

    using Newtonsoft.Json;

    public abstract class ZalbevanMessageSender : IDisposable
    {
        #region Constructors

        /// <summary>
        /// private protected means only derived classes in the same assembly can call this. The
        /// flag is stored in a readonly field, so it stays fixed for the sender's lifetime.
        /// </summary>
        private protected ZalbevanMessageSender(Boolean useWebSocketMTFix)
        {
            this.useWebSocketMTFix = useWebSocketMTFix;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// When useWebSocketMTFix is set, this reads the current logging state, builds the log
        /// folder path under Tracer's log directory and subscribes to logging changes before
        /// starting every registered channel. On any exception it logs a warning, turns file
        /// logging off and returns false, so callers must check the result.
        /// </summary>
        protected Boolean StartChannels()
        {
            try
            {
                Tracer.Warning($">>> {nameof(this.useWebSocketMTFix)} = {this.useWebSocketMTFix}");
                if (this.useWebSocketMTFix)
                {
                    this.webSocketMessageLoggingEnabled = Tracer.IsWebSocketLoggingEnabled();
                    this.webSocketLogFileFolder = Path.Combine(Tracer.GetLogFileDirectory(), "WebSocketMessages");

                    // Deleting the folder first means each start begins with no message files left
                    // from an earlier run.
                    IoHelpers.DeleteDirectory(this.webSocketLogFileFolder);
                    Tracer.LoggingEnabledChanged += this.OnLoggingEnabledChanged;
                }

                this.ForEachEndpoint(ep => ep.Start());

                Tracer.Warning($"<<<Count={this.zalbevanMessageEndpoints.Count}");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "<<<EXCEPTION");
                this.webSocketMessageLoggingEnabled = false;
                return false;
            }
        }

        /// <summary>
        /// Stops every channel and also removes it, so they must be added again before the next
        /// StartChannels.
        /// </summary>
        protected Boolean StopChannels()
        {
            return this.StopChannels(true);
        }

        /// <summary>
        /// With removeEndpoints false, the channels are stopped but stay registered, so a later
        /// StartChannels calls Start on them again. Always returns true.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected Boolean StopChannels(Boolean removeEndpoints)
        {
            Tracer.Warning($">>>Count={this.zalbevanMessageEndpoints.Count}, useWebSocketMTFix={this.useWebSocketMTFix}, removeEndpoints={removeEndpoints}");

            if (this.useWebSocketMTFix)
            {
                // Pairs with the subscription made in StartChannels, so later logging changes no
                // longer update the flag or delete the folder.
                Tracer.LoggingEnabledChanged -= this.OnLoggingEnabledChanged;
            }
            this.ForEachEndpoint(ep => ep.Stop());
            if (removeEndpoints)
            {
                this.zalbevanMessageEndpoints.Clear();
            }

            Tracer.Warning($"<<<Count={this.zalbevanMessageEndpoints.Count}");
            return true;
        }

        public Boolean AddChannel(ZalbevanMessageHandler handler)
            => this.AddChannel(handler.ChannelName, handler);

        /// <summary>
        /// The channel is started right away, whether or not StartChannels has run, and is then
        /// stored under channelName. The name and handler are checked before anything is created.
        /// Returns true once it is stored.
        /// </summary>
        public Boolean AddChannel(String channelName, ZalbevanMessageHandler handler)
        {
            channelName.CheckNullOrEmptyArgument(nameof(channelName));
            handler.CheckNullArgument(nameof(handler));

            var endpoint = new MessageChannel(channelName, handler, this.Send);
            endpoint.Start();
            this.zalbevanMessageEndpoints[channelName] = endpoint;
            return true;
        }

        /// <summary>
        /// An unknown name is logged as an error and gives false. A known channel is stopped before
        /// it is removed, so it sends nothing after this returns.
        /// </summary>
        public Boolean RemoveChannel(String channelName)
        {
            channelName.CheckNullOrEmptyArgument(nameof(channelName));

            if (this.TryGetEndpoint(channelName, out var endpoint))
            {
                endpoint.Stop();
                this.zalbevanMessageEndpoints.Remove(channelName);
                return true;
            }

            Tracer.Error($"Channel {channelName} not registered!");
            return false;
        }

        private Boolean TryGetEndpoint(String channel, out MessageChannel endpoint)
            => this.zalbevanMessageEndpoints.TryGetValueSafe(channel, out endpoint);

        private void ForEachEndpoint(Action<MessageChannel> action)
        {
            this.zalbevanMessageEndpoints.ForEachValue(action);
        }

        /// <summary>
        /// The connect record is written to file before any channel is told about the client.
        /// </summary>
        protected void ClientConnected(String clientId)
        {
            this.WriteMessageToFile(clientId, connected: true);
            this.ForEachEndpoint(ep => ep.ClientConnected(clientId));
        }

        protected void ClientDisconnected(String clientId)
        {
            this.WriteMessageToFile(clientId, connected: false);
            this.ForEachEndpoint(ep => ep.ClientDisconnected(clientId));
        }

        /// <summary>
        /// Failures at every stage are logged and dropped here: an unknown channel, bytes that are
        /// not valid UTF-8, text that does not parse as a base message, or any exception. Nothing
        /// is sent back to the client in these cases. Only the later concrete parse in
        /// TryDeserializeAndProcessMessage answers bad JSON with a BadMessageFormat response.
        /// </summary>
        protected void MessageReceived(String clientId, String channelName, Byte[] messageBytes)
        {
            try
            {
                if (!this.TryGetEndpoint(channelName, out var endpoint))
                {
                    Tracer.Error($"{nameof(MessageReceived)} invalid channel {channelName}!");
                    return;
                }

                String message = null;
                if (!Helpers.TryDecodeUtf8String(messageBytes, ref message))
                {
                    Tracer.Error("Bad UTF8 string");
                    return;
                }

                // This first parse only reads MessageType and Id to choose a route. The same text
                // is parsed again as the concrete type afterwards.
                if (!this.TryDeserializeJsonObject<ZalbevanMessageBase>(message, out var baseMessage))
                {
                    Tracer.Error("Bad UTF8 string");
                    return;
                }

                Tracer.Verbose($"{nameof(MessageReceived)} @{baseMessage.MessageType}, id={baseMessage.Id} message=\"{baseMessage.Name}\", channel={channelName}, client={clientId}");

                this.WriteMessageToFile(channelName, baseMessage.Id, baseMessage.Name, message, true);

                // Explicit types go straight to their handler. For None, the Id decides. Id 0
                // means an event. An Id the channel is waiting on, such as 7 after the channel
                // sent request 7, means a response. Any other Id means a request.
                switch (baseMessage.MessageType)
                {
                    case ZalbevanMessageType.Request:
                        ProcessRequest(this, clientId, channelName, ref message, ref endpoint);
                        break;

                    case ZalbevanMessageType.None:
                        if (baseMessage.Id == 0)
                        {
                            ProcessEvent(this, clientId, channelName, ref message, ref endpoint);
                        }
                        else if (endpoint.WaitsForResponse(baseMessage.Id))
                        {
                            ProcessResponse(this, clientId, channelName, ref message, ref endpoint);
                        }
                        else
                        {
                            ProcessRequest(this, clientId, channelName, ref message, ref endpoint);
                        }
                        break;

                    case ZalbevanMessageType.Response:
                        ProcessResponse(this, clientId, channelName, ref message, ref endpoint);
                        break;

                    case ZalbevanMessageType.Event:
                        ProcessEvent(this, clientId, channelName, ref message, ref endpoint);
                        break;

                    default:
                        Tracer.Error($"{nameof(MessageReceived)} Unexpected message type ({baseMessage.MessageType})");
                        break;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(MessageReceived)} caught exception");
            }
        }

        /// <summary>
        /// Serializes, encodes to UTF-8, checks the size and hands the bytes to the transport. A
        /// message is written to the log file only after the transport reports success. Every
        /// failure returns false.
        /// </summary>
        private Boolean Send(ZalbevanMessageBase message)
        {
            if (this.TrySerializeJsonObject(message, out var text))
            {
                Byte[] bytes = null;
                if (Helpers.TryEncodeUtf8String(text, ref bytes))
                {
                    // The limit is 16 × 1024 × 1024 = 16,777,216 bytes. For example, a
                    // 20,000,000-byte response that has not failed is not sent. Instead, a
                    // MessageTooLarge response with the same ResponseTime is sent in its place, so
                    // the requester still gets a reply. This method still returns false. The
                    // Failed check stops an already failed response from setting off another
                    // replacement.
                    if (bytes.Length > WebSocketMaximumMessageLength)
                    {
                        Tracer.Warning($"Send: {nameof(this.SendMessage)} {message.MessageType}(id={message.Id}, channel={message.ChannelName}, name={message.Name}) message is too large ({bytes.Length} bytes)! (max size {WebSocketMaximumMessageLength}).");
                        if (message is ZalbevanMessageResponse response && !response.Failed)
                        {
                            this.Send(new ZalbevanMessageResponse(response, $"Send: {nameof(this.SendMessage)} message is too large ({bytes.Length} bytes)! (max size {WebSocketMaximumMessageLength}).", ZalbevanMessageStatus.MessageTooLarge)
                            {
                                ResponseTime = response.ResponseTime
                            });
                        }

                        return false;
                    }

                    if (this.SendMessage(message, bytes))
                    {
                        this.WriteMessageToFile(message.ChannelName, message.Id, message.Name, text, false);
                        Tracer.Verbose($"{nameof(Send)} @ok @{message.Id} @{message.Name}");
                        return true;
                    }
                }
            }

            Tracer.Warning($"{nameof(Send)} @not-serialized @{message?.Id} @{message?.Name}");
            return false;
        }

        /// <summary>
        /// Needs a channel name and bytes before it calls the transport. ClientId is passed on
        /// without a check.
        /// </summary>
        private Boolean SendMessage(ZalbevanMessageBase message, Byte[] bytes)
        {
            if (!String.IsNullOrEmpty(message.ChannelName) && bytes != null)
            {
                return this.SendMessage(message.ClientId, message.ChannelName, bytes);
            }

            Tracer.Error($"{nameof(SendMessage)} ClientId={message?.ClientId}, channelName={message?.ChannelName}, bytes.Length={bytes?.Length}");
            return false;
        }

        /// <summary>
        /// mustDelete holds the state from before the change, so the folder is deleted only when
        /// logging goes from enabled to disabled. For example, true to false deletes it, while
        /// false to true or true to true only updates the flag.
        /// </summary>
        private void OnLoggingEnabledChanged(Object sender, LoggingEnabledChangedEventArgs e)
        {
            var mustDelete = this.webSocketMessageLoggingEnabled;
            if (this.useWebSocketMTFix)
            {
                this.webSocketMessageLoggingEnabled = Tracer.IsWebSocketLoggingEnabled();
                if (this.webSocketMessageLoggingEnabled || !mustDelete)
                {
                    return;
                }
                IoHelpers.DeleteDirectory(this.webSocketLogFileFolder);
            }
        }

        /// <summary>
        /// Each channel gets its own subfolder. The file name is made of a timestamp, the message
        /// id, the cleaned-up name and the direction. "SEND   " is padded to seven characters to
        /// match "RECEIVE".
        /// </summary>
        private void WriteMessageToFile(String channelName, Int32 id, String name, String text, Boolean receive)
        {
            if (this.webSocketMessageLoggingEnabled)
            {
                IoHelpers.WriteTextFile(Path.Combine(this.webSocketLogFileFolder, channelName, $"{Tracer.GetDateTime()} {id} {ToFileNamePart(name)} {(receive ? "RECEIVE" : "SEND   ")} .json"), text);
            }
        }

        /// <summary>
        /// Connect and disconnect records go in the folder root, and the client id is the file's
        /// content.
        /// </summary>
        private void WriteMessageToFile(String clientId, Boolean connected)
        {
            if (this.webSocketMessageLoggingEnabled)
            {
                IoHelpers.WriteTextFile(Path.Combine(this.webSocketLogFileFolder, $"{Tracer.GetDateTime()} {(connected ? "Connected" : "Disconnected")} {ToFileNamePart(clientId)} .txt"), clientId);
            }
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '_'; for example
        /// "a/b" becomes "a_b". A null or empty value is returned unchanged.
        /// </summary>
        private static String ToFileNamePart(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new String(chars);
        }

        /// <summary>
        /// Serializer settings for outgoing messages with type-name handling turned off.
        /// Lazy&lt;T&gt; creates one shared instance the first time This is read.
        /// </summary>
        private class TypeNameSettings : ZalbevanJsonSerializerSettings
        {
            public static TypeNameSettings This => Singleton.Value;

            public TypeNameSettings()
            {
                this.TypeNameHandling = TypeNameHandling.None;
            }

            private static readonly Lazy<TypeNameSettings> Singleton = new Lazy<TypeNameSettings>();
        }

        /// <summary>
        /// Deserializer settings with type-name handling turned off, so the result type comes from
        /// the generic argument given by the caller. Like TypeNameSettings, one shared instance is
        /// created lazily.
        /// </summary>
        private class AnyObjectSettings : AnyObjectJsonSerializerSettings
        {
            public static AnyObjectSettings This => Singleton.Value;

            public AnyObjectSettings()
            {
                this.TypeNameHandling = TypeNameHandling.None;
            }

            private static readonly Lazy<AnyObjectSettings> Singleton = new Lazy<AnyObjectSettings>();
        }

        /// <summary>
        /// Any serializer exception is logged as a warning and gives false with null text.
        /// </summary>
        private Boolean TrySerializeJsonObject(Object obj, out String text)
        {
            var ok = false;
            try
            {
                text = JsonConvert.SerializeObject(obj, TypeNameSettings.This);
                ok = true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "JsonConvert.SerializeObject");
                text = null;
            }
            return ok;
        }

        /// <summary>
        /// Any parse exception is logged as an error and gives false with obj set to default.
        /// </summary>
        private Boolean TryDeserializeJsonObject<T>(String text, out T obj)
        {
            var ok = false;
            try
            {
                obj = JsonConvert.DeserializeObject<T>(text, AnyObjectSettings.This);
                ok = true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(TryDeserializeJsonObject)} deserializing {typeof(T).FullName}");
                obj = default;
            }
            return ok;
        }

        #endregion Methods

        #region IDisposable

        Boolean disposed = false;

        /// <summary>
        /// Dispose(true) runs at most once, guarded by disposed, but GC.SuppressFinalize is called
        /// on every call. The base Dispose(Boolean) does nothing and does not stop channels, so
        /// derived classes must override it to do their cleanup.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.Dispose(true);
                this.disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
        }

        #endregion IDisposable

        #region Data members

        /// <summary>
        /// The ref parameters are passed on by value. These three helpers differ only in the
        /// concrete type they parse and the channel method they call.
        /// </summary>
        private static void ProcessRequest(ZalbevanMessageSender sender, String clientId, String channelName, ref String message, ref MessageChannel endpoint)
        {
            if (TryDeserializeAndProcessMessage<ZalbevanMessageRequest>(sender, clientId, channelName, message, endpoint, out var request))
            {
                endpoint.ReceiveRequest(request);
            }
        }

        private static void ProcessResponse(ZalbevanMessageSender sender, String clientId, String channelName, ref String message, ref MessageChannel endpoint)
        {
            if (TryDeserializeAndProcessMessage<ZalbevanMessageResponse>(sender, clientId, channelName, message, endpoint, out var response))
            {
                endpoint.ReceiveResponse(response);
            }
        }

        private static void ProcessEvent(ZalbevanMessageSender sender, String clientId, String channelName, ref String message, ref MessageChannel endpoint)
        {
            if (TryDeserializeAndProcessMessage<ZalbevanMessageEvent>(sender, clientId, channelName, message, endpoint, out var messageEvent))
            {
                endpoint.ReceiveEvent(messageEvent);
            }
        }

        /// <summary>
        /// On success, ClientId, ClientType and ChannelName are overwritten with values from the
        /// connection, not from the JSON. On failure, a BadMessageFormat response is sent to the
        /// same client and channel through Send, and false tells the caller to skip the channel.
        /// </summary>
        private static Boolean TryDeserializeAndProcessMessage<T>(ZalbevanMessageSender sender, String clientId, String channelName, String message, MessageChannel endpoint, out T obj)
            where T : ZalbevanMessageBase
        {
            if (sender.TryDeserializeJsonObject<T>(message, out obj))
            {
                obj.ClientId = clientId;
                obj.ClientType = endpoint.GetClientType(clientId);
                obj.ChannelName = channelName;
                return true;
            }

            var response = new ZalbevanMessageResponse(null, "Bad format (JSON conversion failed).", ZalbevanMessageStatus.BadMessageFormat)
            {
                ClientId = clientId,
                ChannelName = channelName
            };
            sender.Send(response);
            return false;
        }

        private const UInt32 WebSocketMaximumMessageLength = 16 * 1024 * 1024;

        /// <summary>
        /// Gates all file-logging setup and also controls whether StopChannels unsubscribes.
        /// </summary>
        private readonly Boolean useWebSocketMTFix;
        /// <summary>
        /// Becomes true only in StartChannels or OnLoggingEnabledChanged, and only when
        /// useWebSocketMTFix is set and Tracer reports WebSocket logging enabled.
        /// </summary>
        private Boolean webSocketMessageLoggingEnabled;
        private String webSocketLogFileFolder;

        /// <summary>
        /// Channels stored by name. Every lookup, start, stop and notification goes through this
        /// single collection.
        /// </summary>
        private readonly DictionaryNoCase<MessageChannel> zalbevanMessageEndpoints = new DictionaryNoCase<MessageChannel>();
        #endregion Data members

        #region Abstract

        /// <summary>
        /// The transport hook that derived classes must supply. Its result becomes the result of
        /// Send.
        /// </summary>
        protected abstract Boolean SendMessage(String clientId, String channelName, Byte[] message);

        #endregion Abstract
    }
}
