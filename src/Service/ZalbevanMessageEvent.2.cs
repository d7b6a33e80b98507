/*
 * Event message whose constructors chain so each marks the type as Event, and the named forms set
 * Id to 0, the name and data, with the three-argument form also setting ClientId.
 */
namespace Zalbevan.Service
{
    using System;

    public class ZalbevanMessageEvent : ZalbevanMessageBase
    {
        #region Event

        public ZalbevanMessageEvent()
        {
            this.MessageType = ZalbevanMessageType.Event;
        }

        public ZalbevanMessageEvent(String name, object data) : this()
        {
            this.Id = 0;
            this.Name = name;
            this.Data = data;
        }

        public ZalbevanMessageEvent(String clientId, String name, object data) : this(name, data)
        {
            this.ClientId = clientId;
        }

        #endregion
    }
}
