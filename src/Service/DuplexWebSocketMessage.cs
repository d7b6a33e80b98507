namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Base class for all messages types.
    /// </summary>
    public class DuplexWebSocketMessage
    {
        /// <summary>
        /// Set by each derived constructor so a receiver can tell request, response and event
        /// apart.
        /// </summary>
        public DuplexWebSocketMessageType MessageType { get; set; }

        /// <summary>
        /// Pairs a response with its request; events use 0.
        /// </summary>
        public Int32 Id { get; set; }

        public String Name { get; set; }
    }
}
