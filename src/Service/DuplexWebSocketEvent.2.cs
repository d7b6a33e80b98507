/*
 * Builds event messages typed Event with Id fixed at 0. The constructors chain, so the type and id
 * are set first, then the name, then the target client and payload.
 */
namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Describes an event.
    /// </summary>
    /// <seealso cref="Zalbevan.Service.DuplexWebSocketMessageBase" />
    public class DuplexWebSocketEvent : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketEvent()
        {
            this.MessageType = DuplexWebSocketMessageType.Event;
            this.Id = 0;
        }

        public DuplexWebSocketEvent(String name)
            : this()
        {
            this.Name = name;
        }

        public DuplexWebSocketEvent(String clientId, String name, Object data)
            : this(name)
        {
            // A null clientId here is what SendEvent(eventName, data) passes.
            this.ClientId = clientId;
            this.Name = name;
            this.Data = data;
        }
    }
}
