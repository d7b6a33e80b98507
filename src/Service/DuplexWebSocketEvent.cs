namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Represents a duplex triggerable event.
    /// </summary>
    public class DuplexWebSocketEvent : DuplexWebSocketMessageBase
    {
        /// <summary>
        /// Default class constructor.
        /// </summary>
        public DuplexWebSocketEvent()
        {
            this.MessageType = DuplexWebSocketMessageType.Event;
            // Every event carries Id 0, so an event can never be matched to a request the way a
            // response is.
            this.Id = 0; // Event messages don't have unique IDs
        }

        /// <summary>
        /// Creates the event with the specified name.
        /// </summary>
        /// <param name="name">Event name (can't contain parameters).</param>
        public DuplexWebSocketEvent(String name)
            : this()
        {
            this.Name = name;
        }

        /// <summary>
        /// Creates the event with the specified name and optionally data.
        /// </summary>
        /// <param name="clientId">Client receiver of the event message.</param>
        /// <param name="name">Event name (can't contain parameters).</param>
        /// <param name="data">Data associated with this event (can be null).</param>
        public DuplexWebSocketEvent(String clientId, String name, Object data)
            : this(name)
        {
            // Name was already set by this(name); the assignment here stores the same value again.
            this.ClientId = clientId;
            this.Name = name;
            this.Data = data;
        }
    }
}
