/*
 * Exception carrying a numeric device error code, which stays -1 when none is given. Every
 * constructor except the parameterless one logs its message as a warning through Tracer as it is
 * built.
 */
namespace Zalbevan
{
    using System;

    public class ZalbevanException : Exception
    {
        public ZalbevanException() { }

        public ZalbevanException(String errorMessage) : base(errorMessage) => Tracer.Warning(errorMessage);

        public ZalbevanException(String errorMessage, Int32 errorCode, Exception innerException = null) : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            this.ErrorCode = errorCode;
        }

        public ZalbevanException(String errorMessage, ZalbevanErrorCodes errorCode, Exception innerException = null) : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            this.ErrorCode = (Int32)errorCode;
        }

        /// <summary>
        /// Derives the message from the code via GetDisplayName, giving it "Error Code (n)" text as
        /// its argument, then chains to the enum constructor, so this path logs too.
        /// </summary>
        public ZalbevanException(ZalbevanErrorCodes errorCode, Exception innerException = null) : this(GetErrorMessage(errorCode), errorCode, innerException) { }

        public Int32 ErrorCode { get; } = -1;

        private static String GetErrorMessage(ZalbevanErrorCodes errorCode) => errorCode.GetDisplayName($"Error Code ({(Int32)errorCode})");
    }
}
