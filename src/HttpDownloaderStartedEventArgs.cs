/*
 * Event data marking the start of a download; it carries only the base client identifier and user
 * state.
 */
using System;

#nullable enable

namespace Zalbevan
{
    public class HttpDownloaderStartedEventArgs : HttpDownloaderEventArgs
    {
        public HttpDownloaderStartedEventArgs(String clientId, Object userState) 
            : base(clientId, userState)
        {
        }
    }
}
