namespace Zalbevan.Service
{
    using System;

    // Event message

    public class ZalbevanMessageEvent : ZalbevanMessageBase
    {
        /// <summary>
        /// The type is fixed to Event here, and the other constructors chain to this one.
        /// </summary>
        public ZalbevanMessageEvent()
        {
            this.MessageType = ZalbevanMessageType.Event;
        }

        public ZalbevanMessageEvent(String name, Object data) : this()
        {
            this.Id = 0;        // Events don't have an Id
            this.Name = name;
            this.Data = data;
        }

        /// <summary>
        /// Use this overload when the event must reach one client.
        /// </summary>
        public ZalbevanMessageEvent(String clientId, String name, Object data) : this(name, data)
        {
            this.ClientId = clientId;       // Some clients don't have names so the message may need to be routed back using the Id
        }
    }
}
