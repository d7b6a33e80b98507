/*
 * Builds request messages typed Request. The constructors chain from the parameterless one, each
 * adding in turn the name, the target client, then a timeout.
 */
namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Describes a method request.
    /// </summary>
    /// <seealso cref="Zalbevan.Service.DuplexWebSocketMessageBase" />
    public class DuplexWebSocketRequest : DuplexWebSocketMessageBase
    {
        public Int32 Timeout
        { 
            get => this._timeout;
        }

        /// <summary>
        /// Stays -1 unless the four-argument constructor supplies a timeout. Being readonly, it is
        /// fixed after construction.
        /// </summary>
        private readonly Int32 _timeout = -1;

        public DuplexWebSocketRequest()
        {
            this.MessageType = DuplexWebSocketMessageType.Request;
        }

        public DuplexWebSocketRequest(String name)
            : this()
        {
            this.Name = name;
        }

        public DuplexWebSocketRequest(String clientId, String name)
            : this(name)
        {
            this.ClientId = clientId;
        }

        public DuplexWebSocketRequest(String clientId, String name, Int32 timeout)
            : this(clientId, name)
        {
            this._timeout = timeout;
        }
    }
}
