/*
 * Event data for download progress; it adds the bytes received so far, the expected total and a
 * percentage to the base client identifier and user state.
 */
using System;

#nullable enable

namespace Zalbevan
{
    public class HttpDownloaderProgressEventArgs : HttpDownloaderEventArgs
    {
        private readonly Int64 _bytesReceived;
        private readonly Int64 _totalBytesToReceive;
        private readonly Int32 _progressPercentage;

        public Int64 BytesReceived => this._bytesReceived;
        public Int64 TotalBytesToReceive => this._totalBytesToReceive;
        public Int32 ProgressPercentage => this._progressPercentage;

        public HttpDownloaderProgressEventArgs(String clientId, Int64 bytesReceived, Int64 totalBytesToReceive, Int32 progressPercentage, Object userState) 
            : base(clientId, userState)
        {
            this._bytesReceived = bytesReceived;
            this._totalBytesToReceive = totalBytesToReceive;
            // The percentage is stored as passed and is not derived from the two byte counts, so
            // callers must keep the three values consistent.
            this._progressPercentage = progressPercentage;
        }
    }
}
