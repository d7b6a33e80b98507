/*
 * Reply to a message, carrying elapsed time and an error flag, message and code. Constructors that
 * take a request copy its header through the base copy constructor, mark the type as Response and
 * record elapsed milliseconds; the data and error overloads then add a payload or mark failure.
 */
namespace Zalbevan.Service
{
    using System;

    public class ZalbevanMessageResponse : ZalbevanMessageBase
    {
        private long _responseTime;
        private bool _failed;
        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        private string _errorMessage = "";
        private int _errorCode;

        public Int64 ResponseTime { get => this._responseTime; set => this._responseTime = value; }

        public Boolean Failed { get => this._failed; set => this._failed = value; }

        public String ErrorMessage { get => this._errorMessage; set => this._errorMessage = value; }

        public Int32 ErrorCode { get => this._errorCode; set => this._errorCode = value; }

        #region Response

        public ZalbevanMessageResponse()
        {
            this.MessageType = ZalbevanMessageType.Response;
        }

        public ZalbevanMessageResponse(ZalbevanMessageBase request) : base(request)
        {
            this.MessageType = ZalbevanMessageType.Response;

            if (request != null)
            {
                // Ticks are 100 ns, so dividing by 10,000 gives whole milliseconds, truncated:
                // 25,000,000 elapsed ticks become 2500.
                this.ResponseTime = (DateTime.Now.Ticks - request.CreatedTicks) / 10_000;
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

        #endregion
    }
}
