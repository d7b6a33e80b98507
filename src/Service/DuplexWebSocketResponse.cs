namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Describes a method response.
    /// </summary>
    /// <seealso cref="Zalbevan.Service.DuplexWebSocketMessageBase" />
    public class DuplexWebSocketResponse : DuplexWebSocketMessageBase
    {
        public DuplexWebSocketResponse()
        {
            this.MessageType = DuplexWebSocketMessageType.Response;
        }

        public DuplexWebSocketResponse(Int32 id, String name, Object data)
            : this()
        {
            this.Id = id;
            this.Name = name;
            this.Data = data;
        }

        /// <summary>
        /// A null request gives id -1, an empty name and ResponseTime 0.
        /// </summary>
        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request)
            : this(request?.Id ?? -1, request?.Name ?? "", null)
        {
            if (request != null)
            {
                // Ticks are 100 ns, so dividing by 10000 gives milliseconds; 25,000,000 ticks
                // gives 2500 ms.
                this.ResponseTime = (DateTime.Now.Ticks - request.CreatedTicks) / 10000;
            }
        }

        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request, Object data)
            : this(request)
        {
            this.Data = data;
        }

        public DuplexWebSocketResponse(DuplexWebSocketMessageBase request, String errorMessage, Int32 errorCode)
            : this(request)
        {
            // Data stays null on failure; callers read ErrorMessage and ErrorCode instead.
            this.Failed = true;
            this.ErrorMessage = errorMessage;
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets or sets the response time.
        /// </summary>
        public Int64 ResponseTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether request failed.
        /// </summary>
        public Boolean Failed { get; set; } = false;

        /// <summary>
        /// Gets or sets the error message to describe the failure.
        /// </summary>
        public String ErrorMessage
        { 
            get => this._errorMessage;
            set => this._errorMessage = value;
        }

        /// <summary>
        /// Empty rather than null, so successful responses still serialize an error message string.
        /// </summary>
        private String _errorMessage = "";

        /// <summary>
        /// Gets or sets the error code to describe the failure.
        /// See <see cref="Zalbevan.ZalbevanErrorCodes"/>.
        /// </summary>
        public Int32 ErrorCode
        { 
            get => this._errorCode;
            set => this._errorCode = value;
        }

        private Int32 _errorCode = 0;
    }
}
