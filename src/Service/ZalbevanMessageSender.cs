using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Newtonsoft.Json;

namespace Zalbevan.Service
{
   using Zalbevan.ApiV7;

   public abstract class ZalbevanMessageSender : IDisposable
   {
      #region Private Classes

      private class JsonSerializerSettings : ZalbevanJsonSerializerSettings
      {
         public static JsonSerializerSettings This => JsonSerializerSettings._this.Value;

         public JsonSerializerSettings()
         {
            this.TypeNameHandling = TypeNameHandling.None;
         }

         private static readonly Lazy<JsonSerializerSettings> _this = new Lazy<JsonSerializerSettings>();
      }

      private class EventJsonSerializerSettings : AnyObjectJsonSerializerSettings
      {
         public static EventJsonSerializerSettings This => EventJsonSerializerSettings._this.Value;

         public EventJsonSerializerSettings()
         {
            this.TypeNameHandling = TypeNameHandling.None;
         }

         private static readonly Lazy<EventJsonSerializerSettings> _this = new Lazy<EventJsonSerializerSettings>();
      }

      #endregion

      #region Private Fields

      private readonly Boolean _isService;
      private readonly DictionaryNoCase<Endpoint> _endpoints = new DictionaryNoCase<Endpoint>();
      private Boolean _logMessages;
      private String _messagesLogFileDirectory;
      private Boolean _disposed;

      #endregion

      #region Abstract Methods

      protected abstract Boolean SendMessage(String clientId, String channelName, Byte[] message);

      #endregion

      #region Constructors

      private protected ZalbevanMessageSender(Boolean isService)
      {
         this._isService = isService;
      }

      #endregion

      #region Protected Methods

      protected Boolean StartChannels()
      {
         var result = false;
         try
         {
            Tracer.Warning("ZalbevanMessageSender.StartChannels: This(IsService={0})", this._isService);

            if (this._isService)
            {
               this._messagesLogFileDirectory = Path.Combine(Tracer.GetLogFileDirectory(), ZalbevanGlobals.WebSocketMessagesLogFileDirectoryName);
               IoHelpers.DeleteDirectory(this._messagesLogFileDirectory);
               this._logMessages = Tracer.IsWebSocketLoggingEnabled();
               Tracer.LoggingEnabledChanged += this.OnLoggingEnabledChanged;
            }

            this.ForEachEndpoint(x => x.Start());
            Tracer.Warning("ZalbevanMessageSender.StartChannels: Endpoints.Count={0}", this._endpoints.Count);
            result = true;
         }
         catch (Exception ex)
         {
            Tracer.Warning(ex, "ZalbevanMessageSender.StartChannels: Exception");
            this._logMessages = false;
         }

         return result;
      }

      protected Boolean StopChannels()
      {
         return this.StopChannels(true);
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      protected Boolean StopChannels(Boolean removeEndpoints)
      {
         Tracer.Warning("ZalbevanMessageSender.StopChannels: Endpoints.Count={0}, IsService={1}, RemoveEndpoints={2}", this._endpoints.Count, this._isService, removeEndpoints);

         if (this._isService)
         {
            Tracer.LoggingEnabledChanged -= this.OnLoggingEnabledChanged;
         }

         this.ForEachEndpoint(x => x.Stop());
         if (removeEndpoints)
         {
            this._endpoints.Clear();
         }

         Tracer.Warning("ZalbevanMessageSender.StopChannels: Endpoints.Count={0}", this._endpoints.Count);
         return true;
      }

      public Boolean AddChannel(ZalbevanMessageHandler handler)
      {
         return this.AddChannel(handler.ChannelName, handler);
      }

      public Boolean AddChannel(String channelName, ZalbevanMessageHandler handler)
      {
         StringExtensions.CheckNullOrEmptyArgument(channelName, nameof(channelName));
         ObjectExtensions.CheckNullArgument(handler, nameof(handler));

         var endpoint = new Endpoint(channelName, handler, this.Send);
         endpoint.Start();
         this._endpoints[channelName] = endpoint;
         return true;
      }

      public Boolean RemoveChannel(String channelName)
      {
         StringExtensions.CheckNullOrEmptyArgument(channelName, nameof(channelName));

         if (this.TryGetEndpoint(channelName, out var endpoint))
         {
            endpoint.Stop();
            _ = this._endpoints.Remove(channelName);
            return true;
         }

         Tracer.Error("ZalbevanMessageSender.RemoveChannel: Channel '" + channelName + "' not found!");
         return false;
      }

      private Boolean TryGetEndpoint(
         String channelName,
         [MaybeNullWhen(false)] out Endpoint endpoint)
      {
         return this._endpoints.TryGetValueSafe(channelName, out endpoint);
      }

      private void ForEachEndpoint(Action<Endpoint> action)
      {
         this._endpoints.ForEachValue(action);
      }

      protected void ClientConnected(String clientId)
      {
         this.WriteMessageToFile(clientId, true);
         this.ForEachEndpoint(endpoint => endpoint.ClientConnected(clientId));
      }

      protected void ClientDisconnected(String clientId)
      {
         this.WriteMessageToFile(clientId, false);
         this.ForEachEndpoint(endpoint => endpoint.ClientDisconnected(clientId));
      }

      protected void MessageReceived(String clientId, String channelName, Byte[] messageBytes)
      {
         try
         {
            if (this.TryGetEndpoint(channelName, out var endpoint))
            {
               String messageText = null;
               if (!Helpers.TryDecodeUtf8String(messageBytes, ref messageText))
               {
                  Tracer.Error("ZalbevanMessageSender.MessageReceived: Failed to deserialize message!");
               }
               else if (this.TryDeserializeJsonObject<ZalbevanMessageBase>(messageText, out var message))
               {
                  Tracer.Verbose("ZalbevanMessageSender.MessageReceived: Type={0}, Id={1}, Name='{2}', Channel='{3}', ClientId={4}", message.MessageType, message.Id, message.Name, channelName, clientId);
                  this.WriteMessageToFile(channelName, message.Id, message.Name, messageText, true);

                  // Receive messages:
                  var messageType = message.MessageType;
                  if (message.MessageType == ZalbevanMessageType.None)
                  {
                     messageType = message.Id == 0
                        ? ZalbevanMessageType.Event
                        : endpoint.WaitsForResponse(message.Id)
                           ? ZalbevanMessageType.Response
                           : ZalbevanMessageType.Request;
                  }

                  switch (messageType)
                  {
                     case ZalbevanMessageType.Request: this.ReceiveRequest(clientId, channelName, endpoint, messageText); break;
                     case ZalbevanMessageType.Response: this.ReceiveResponse(clientId, channelName, endpoint, messageText); break;
                     case ZalbevanMessageType.Event: this.ReceiveEvent(clientId, channelName, endpoint, messageText); break;
                     default: Tracer.Error("ZalbevanMessageSender.MessageReceived: Unknown message type " + message.MessageType); break;
                  }
               }
               else
               {
                  Tracer.Error("ZalbevanMessageSender.MessageReceived: Failed to deserialize message!");
               }
            }
            else
            {
               Tracer.Error("ZalbevanMessageSender.MessageReceived: Channel '" + channelName + "' not found!");
            }
         }
         catch (Exception ex)
         {
            Tracer.Error(ex, "ZalbevanMessageSender.MessageReceived: Caught exception!");
         }
      }

      private Boolean Send(ZalbevanMessageBase message)
      {
         if (this.TrySerializeJsonObject(message, out var messageText))
         {
            Byte[] messageBytes = null;
            if (Helpers.TryEncodeUtf8String(messageText, ref messageBytes))
            {
               if (messageBytes.Length > ZalbevanGlobals.WebSocketMessageMaxLength)
               {
                  var maxLength = (UInt32)ZalbevanGlobals.WebSocketMessageMaxLength;
                  Tracer.Warning("ZalbevanMessageSender.Send: Type=" + message.MessageType + ", Id=" + message.Id + ", Channel='" + message.ChannelName + "', Name='" + message.Name + "': The serialized size (" + messageBytes.Length.ToString("N0") + ") exceeds the maximum message length: " + maxLength.ToString("N0") + " bytes.");

                  if (message is ZalbevanMessageResponse response && !response.Failed)
                  {
                     this.Send(new ZalbevanMessageResponse(response, "The message was not sent as the serialized size (" + messageBytes.Length.ToString("N0") + ") exceeds the maximum message length: " + maxLength.ToString("N0") + " bytes.")
                     {
                        ResponseTime = response.ResponseTime,
                     });
                  }

                  return false;
               }

               // Send message:
               if (this.SendMessage(message, messageBytes))
               {
                  this.WriteMessageToFile(message.ChannelName, message.Id, message.Name, messageText, false);
                  Tracer.Verbose("ZalbevanMessageSender.Send: Id=" + message.Id + ", Name=" + message.Name);
                  return true;
               }
            }
         }

         Tracer.Warning("ZalbevanMessageSender.Send: Failed to serialize message: Id=" + message?.Id + ", Name=" + message?.Name);

         return false;
      }

      private Boolean SendMessage(
         ZalbevanMessageBase message,
         Byte[] messageBytes)
      {
         if (!String.IsNullOrEmpty(message.ChannelName))
         {
            if (messageBytes != null)
            {
               return this.SendMessage(message.ClientId, message.ChannelName, messageBytes);
            }
         }

         Tracer.Error("ZalbevanMessageSender.SendMessage: Failed to send message: ClientId=" + message?.ClientId + ", Channel='" + message?.ChannelName + "', MessageBytes.Length=" + messageBytes?.Length);
         return false;
      }

      #endregion

      #region Private Methods

      private void ReceiveRequest(
         String clientId,
         String channelName,
         Endpoint endpoint,
         String messageText)
      {
         if (this.TryDeserializeJsonObject<ZalbevanMessageRequest>(messageText, out var message))
         {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;
            endpoint.ReceiveRequest(message);
            return;
         }

         var response = new ZalbevanMessageResponse(null, "Failed to deserialize request!");
         this.Send(response);
      }

      private void ReceiveResponse(
         String clientId,
         String channelName,
         Endpoint endpoint,
         String messageText)
      {
         if (this.TryDeserializeJsonObject<ZalbevanMessageResponse>(messageText, out var message))
         {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;
            endpoint.ReceiveResponse(message);
            return;
         }

         var response = new ZalbevanMessageResponse(null, "Failed to deserialize request!");
         this.Send(response);
      }

      private void ReceiveEvent(
         String clientId,
         String channelName,
         Endpoint endpoint,
         String messageText)
      {
         if (this.TryDeserializeJsonObject<ZalbevanMessageEvent>(messageText, out var message))
         {
            message.ClientId = clientId;
            message.ClientType = endpoint.GetClientType(clientId);
            message.ChannelName = channelName;
            endpoint.ReceiveEvent(message);
            return;
         }

         var response = new ZalbevanMessageResponse(null, "Failed to deserialize request!");
         this.Send(response);
      }

      private void OnLoggingEnabledChanged(Object sender, LoggingEnabledChangedEventArgs e)
      {
         if (!this._isService)
         {
            return;
         }

         var oldValue = this._logMessages;
         this._logMessages = Tracer.IsWebSocketLoggingEnabled();

         if (this._logMessages && !oldValue)
         {
            IoHelpers.DeleteDirectory(this._messagesLogFileDirectory);
         }
      }

      private void WriteMessageToFile(
         String channelName,
         Int32 messageId,
         String messageName,
         String messageText,
         Boolean received)
      {
         if (!this._logMessages)
         {
            return;
         }

         var dirNameBase = this._messagesLogFileDirectory!;
         var dirName = channelName!;
         var fileName = $"{Tracer.GetDateTime()}_{messageId}_{messageName}_{(received ? "←" : "➞")}_.json";

         var filePath = Path.Combine(dirNameBase, dirName, fileName);
         if (!ZalbevanMessageSender.IsInsideDirectory(dirNameBase, filePath))
         {
            Tracer.Warning("ZalbevanMessageSender.WriteMessageToFile: Log file path is outside the log directory: Channel='" + channelName + "', Name='" + messageName + "'");
            return;
         }

         IoHelpers.WriteTextFile(filePath, messageText);
      }

      private void WriteMessageToFile(
         String clientId,
         Boolean connected)
      {
         if (!this._logMessages)
         {
            return;
         }

         var dirNameBase = this._messagesLogFileDirectory!;
         var fileName = $"{Tracer.GetDateTime()}_{(connected ? "ON" : "OFF")}_{clientId}.txt";

         var filePath = Path.Combine(dirNameBase, fileName);
         if (!ZalbevanMessageSender.IsInsideDirectory(dirNameBase, filePath))
         {
            Tracer.Warning("ZalbevanMessageSender.WriteMessageToFile: Log file path is outside the log directory: ClientId=" + clientId);
            return;
         }

         IoHelpers.WriteTextFile(filePath, clientId);
      }

      private static Boolean IsInsideDirectory(String baseDirectory, String path)
      {
         var basePath = Path.GetFullPath(baseDirectory);
         if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
         {
            basePath += Path.DirectorySeparatorChar;
         }

         return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
      }

      private Boolean TrySerializeJsonObject(
         Object messageObject,
         [NotNullWhen(true)] out String resultText)
      {
         try
         {
            resultText = JsonConvert.SerializeObject(messageObject, ZalbevanMessageSender.JsonSerializerSettings.This);
            return true;
         }
         catch (Exception ex)
         {
            Tracer.Warning(ex, "ZalbevanMessageSender.TrySerializeJsonObject: Exception");
            resultText = null!;
            return false;
         }
      }

      private Boolean TryDeserializeJsonObject<T>(
         String messageText,
#if NET6_0_OR_GREATER
         [NotNullWhen(true)]
#endif
         out T messageObject
      )
      {
         try
         {
            messageObject = JsonConvert.DeserializeObject<T>(messageText, ZalbevanMessageSender.EventJsonSerializerSettings.This);
            return true;
         }
         catch (Exception ex)
         {
            Tracer.Error(ex, "ZalbevanMessageSender.TryDeserializeJsonObject: Failed to deserialize '" + typeof(T).FullName + "'!");
            messageObject = default;
            return false;
         }
      }

      #endregion

#pragma warning disable CA1816 // Dispose methods should call SuppressFinalize

      protected virtual void Dispose(Boolean disposing)
      {
      }

      public void Dispose()
      {
         if (!this._disposed)
         {
            this.Dispose(true);
            this._disposed = true;
         }

         GC.SuppressFinalize(this);
      }
#pragma warning restore

   }
}
