/*
 * Event data for the end of a download; it adds an error code and the exception to the client
 * identifier and user state held by the base class.
 */
using System;

#nullable enable

namespace Zalbevan
{
    public class HttpDownloaderFinishedEventArgs : HttpDownloaderEventArgs
    {
        private readonly Int32 _errorCode;
        private readonly Exception _error;

        public Int32 ErrorCode => this._errorCode;
        public Exception Error => this._error;

        public HttpDownloaderFinishedEventArgs(String clientId, Int32 errorCode, Exception error, Object userState) 
            : base(clientId, userState)
        {
            this._errorCode = errorCode;
            this._error = error;
        }
    }
}
