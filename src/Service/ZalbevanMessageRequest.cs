/*
 * Request message that marks itself as a Request and builds its reply through the response copy
 * constructor, keeping routing fields and timing.
 */
namespace Zalbevan.Service
{
    using System;

    // Request message

    public class ZalbevanMessageRequest : ZalbevanMessageBase
    {
        public ZalbevanMessageRequest()
        {
            this.MessageType = ZalbevanMessageType.Request;
        }

        public ZalbevanMessageRequest(String name)
          : this()
        {
            this.Name = name;
        }

        public ZalbevanMessageResponse CreateResponse()
        {
            return new(this);
        }
    }
}
