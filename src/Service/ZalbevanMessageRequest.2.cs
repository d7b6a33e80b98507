/*
 * Request message marked as Request; CreateResponse builds a response that copies this request's
 * header fields and measures elapsed milliseconds since its creation.
 */
namespace Zalbevan.Service
{
    using System;

    public class ZalbevanMessageRequest : ZalbevanMessageBase
    {
        #region Request

        public ZalbevanMessageRequest() {
            this.MessageType = ZalbevanMessageType.Request;
        }

        public ZalbevanMessageRequest(String name) : this() {
            this.Name = name;
        }

        public ZalbevanMessageResponse CreateResponse() {
            return new ZalbevanMessageResponse(this);
        }

        #endregion
    }
}
