/*
 * Reply message that inherits its request's identity fields, records whole milliseconds elapsed
 * since the request was created, and carries either result Data or a failure flag with error text
 * and code.
 */
namespace Zalbevan.Service
{
    using System;

    // Response message

    public class ZalbevanMessageResponse : ZalbevanMessageBase
    {
        public Int64 ResponseTime { get; set; } = 0;

        public Boolean Failed { get; set; } = false;

        public String ErrorMessage { get; set; } = "";

        public Int32 ErrorCode { get; set; } = 0;

        public ZalbevanMessageResponse()
        {
            this.MessageType = ZalbevanMessageType.Response;
        }

        public ZalbevanMessageResponse(ZalbevanMessageBase request) : base(request)
        {
            this.MessageType = ZalbevanMessageType.Response;

            if (request != null)
            {
                // Integer division truncates: a request created 2,505,000 ticks earlier gives 250.
                this.ResponseTime = (DateTime.Now.Ticks - request.CreatedTicks) / TimeSpan.TicksPerMillisecond;
            }
        }

        public ZalbevanMessageResponse(ZalbevanMessageBase request, Object data) : this(request)
        {
            this.Data = data;
        }

        public ZalbevanMessageResponse(ZalbevanMessageBase request, String errorMessage, Int32 errorCode) : this(request)
        {
            this.Failed = true;
            this.ErrorMessage = errorMessage;
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The status enum's numeric value becomes ErrorCode.
        /// </summary>
        public ZalbevanMessageResponse(ZalbevanMessageBase request, String errorMessage, ZalbevanMessageStatus status) : this(request, errorMessage, (Int32)status)
        {
        }
    }
}
