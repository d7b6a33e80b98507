/*
 * Owns a ZalbevanMessageClient and registers itself as the handler of a single channel; subclasses
 * send typed requests through SendMessageAndReceiveObject. Connect returns true only when both the
 * connection and AddChannel succeed.
 */
namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Single-channel request/response client built on ZalbevanMessageClient, with a fixed connect
    /// timeout.
    /// </summary>
    public class ZalbevanMessageSimpleClient : ZalbevanMessageHandler, IDisposable
    {
        private readonly ZalbevanMessageClient _zalbevanClient = new ZalbevanMessageClient();

        public Boolean IsConnected => this._zalbevanClient.IsConnected;

        public ZalbevanMessageSimpleClient() : base() { }

        public virtual void Dispose() => this._zalbevanClient.Dispose();

        public Boolean Connect(String serverName, String channelName)
        {
            // The timeout is 1000 * 3 milliseconds, that is three seconds; on failure it returns
            // false with no further cleanup.
            if (!this._zalbevanClient.Connect(serverName, 1000 * 3))
            {
                return false;
            }

            // If the channel cannot be added, the connection is dropped before returning false.
            if (!this._zalbevanClient.AddChannel(channelName, this))
            {
                this._zalbevanClient.Disconnect();
                return false;
            }

            return true;
        }

        public void Disconnect() => this._zalbevanClient.Disconnect();

        /// <summary>
        /// A failed send or receive and a response marked Failed both yield false with value set to
        /// default(T); otherwise TryGetDataAsObject decides the result.
        /// </summary>
        protected Boolean SendMessageAndReceiveObject<T>(ZalbevanMessageRequest request, out T value)
        {
            if (!this.SendAndReceiveMessage(request, out var response) || response.Failed)
            {
                value = default(T);
                return false;
            }

            return response.TryGetDataAsObject(out value);
        }
    }
}
