/*
 * Exception that carries an integer error code, which stays -1 unless a constructor supplies one.
 * Every constructor that takes a message, or builds one from a ZalbevanErrorCodes value, logs that
 * message as a warning through Tracer. The parameterless constructor logs nothing. The enum-only
 * constructor chains into the message-and-enum one, so it logs exactly once.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// Class ZalbevanException.
    /// </summary>
    public class ZalbevanException : Exception
    {
        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode => this.errorCode;

        /// <summary>
        /// The error code
        /// </summary>
        private readonly int errorCode = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanException" /> class.
        /// </summary>
        public ZalbevanException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanException"/> class.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        public ZalbevanException(string errorMessage)
            : base(errorMessage)
        {
            // Message-only exceptions still log, but ErrorCode stays -1.
            Tracer.Warning(errorMessage);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanException"/> class.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="innerException">The inner exception.</param>
        public ZalbevanException(string errorMessage, int errorCode, Exception innerException = null)
            : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanException"/> class.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="innerException">The inner exception.</param>
        public ZalbevanException(string errorMessage, ZalbevanErrorCodes errorCode, Exception innerException = null)
            : base(errorMessage, innerException)
        {
            Tracer.Warning(errorMessage);
            // Stores the enum's numeric value, so ErrorCode compares directly with int casts of
            // ZalbevanErrorCodes.
            this.errorCode = (int)errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalbevanException"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="innerException">The inner exception.</param>
        public ZalbevanException(ZalbevanErrorCodes errorCode, Exception innerException = null)
            : this(GetErrorMessage(errorCode), errorCode, innerException)
        {
        }

        /// <summary>
        /// Uses the enum's display name and passes Error [n] with the numeric value as the fallback
        /// text, e.g. Error [7].
        /// </summary>
        private static string GetErrorMessage(ZalbevanErrorCodes c)
        {
            var error = EnumExtensions.GetDisplayName(c, $"Error [{(int)c}]");

            return error;
        }
    }
}
