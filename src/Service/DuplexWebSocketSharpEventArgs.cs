namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Event object which is sent on incoming duplex events.
    /// </summary>
    public class DuplexWebSocketEventEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the request and response arguments, the event can be replaced after construction.
        /// </summary>
        public DuplexWebSocketEvent Event { get; set; }

        public DuplexWebSocketEventEventArgs(DuplexWebSocketEvent @event)
        {
            this.Event = @event;
        }
    }

    /// <summary>
    /// Event object which is sent on outgoing duplex requests.
    /// </summary>
    public class DuplexWebSocketRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Fixed at construction; handlers see the request but cannot swap it.
        /// </summary>
        private readonly DuplexWebSocketRequest request;

        public DuplexWebSocketRequest Request => this.request;

        public DuplexWebSocketRequestEventArgs(DuplexWebSocketRequest request)
        {
            this.request = request;
        }
    }

    /// <summary>
    /// Event object which is sent on incoming duplex responses.
    /// </summary>
    public class DuplexWebSocketResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Fixed at construction; handlers see the response but cannot swap it.
        /// </summary>
        private readonly DuplexWebSocketResponse response;

        public DuplexWebSocketResponse Response => this.response;

        public DuplexWebSocketResponseEventArgs(DuplexWebSocketResponse response)
        {
            this.response = response;
        }
    }
}
