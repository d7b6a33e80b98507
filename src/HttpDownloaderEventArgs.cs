/*
 * Base event data for downloader events: it carries the identifier of the client that raised the
 * event and an optional state object supplied by the caller.
 */
using System;

#nullable enable

namespace Zalbevan
{
    public abstract class HttpDownloaderEventArgs : EventArgs
    {
        private readonly String _clientId;
        private readonly Object _userState;

        public String ClientId => this._clientId;
        public Object? UserState => this._userState;

        public HttpDownloaderEventArgs(String clientId, Object userState)
        {
            this._clientId = clientId;
            this._userState = userState;
        }
    }
}
