/*
 * Exception carrying an integer error code; every constructor given a message also writes it to
 * Tracer.Warning, while the parameterless one logs nothing.
 */
namespace Zalbevan
{
    using System;

    public class ZalbevanException : Exception
    {
        public Int32 ErrorCode => this._errorCode;
        /// <summary>
        /// Stays -1 for the parameterless and message-only constructors.
        /// </summary>
        readonly Int32 _errorCode = -1;

        public ZalbevanException()
        {
        }

        public ZalbevanException(String errorMessage) : base(errorMessage) => Tracer.Warning(errorMessage);

        public ZalbevanException(String errorMessage, Int32 errorCode, Exception innerException = null) : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            this._errorCode = errorCode;
        }

        public ZalbevanException(String errorMessage, ZalbevanErrorCodes errorCode, Exception innerException = null) : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            this._errorCode = (Int32)errorCode;
        }

        /// <summary>
        /// Chains to the enum-code constructor, so the built message is logged once.
        /// </summary>
        public ZalbevanException(ZalbevanErrorCodes errorCode, Exception innerException = null)
            : this(ZalbevanException.GetErrorMessage(errorCode), errorCode, innerException)
        {
        }

        private static String GetErrorMessage(ZalbevanErrorCodes errorCode)
        {
            // The number after 0x is written in decimal here, so code 16 gives 0x16.
            return errorCode.GetDisplayName($"Operation not Possible. Zalbevan returns 0x{(Int32)errorCode} : ");
        }
    }
}
