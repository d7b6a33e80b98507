/*
 * The halves of the partial classes DuplexWebSocketBase and DuplexWebSocketMessageHandler that
 * their other files call: the transport each side implements, and the simple request.
 */
namespace Zalbevan.Service
{
    using System;

    public abstract partial class DuplexWebSocketBase
    {
        /// <summary>Sends the text to the client with this id, or to every client when the id is null or empty.</summary>
        protected abstract Boolean Send(String clientId, String text);

        /// <summary>True when every connected peer answered a ping.</summary>
        protected abstract Boolean Ping();
    }

    public abstract partial class DuplexWebSocketMessageHandler
    {
        /// <summary>
        /// Sends a request whose reply carries no data that the caller needs; true when it was
        /// handled, that is when a reply came back that did not fail.
        /// </summary>
        protected Boolean SendSimpleRequest(DuplexWebSocketRequest request) => this.TrySendRequest(request, out var _);
    }
}
