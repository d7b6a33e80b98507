/*
 * Base for server-side message handlers that stores the connection count supplied with each client
 * open or close and then calls an overridable hook.
 */
namespace Zalbevan.Service
{
    using System;

    public abstract class DuplexWebSocketServerMessageHandler : DuplexWebSocketMessageHandler
    {
        #region Private fields

        private Int32 _connectionCount = 0;

        #endregion

        #region Protected properties

        /// <summary>
        /// Only this class sets it; derived handlers can only read it.
        /// </summary>
        protected Int32 ConnectionCount
        {
            private set
            {
                _connectionCount = value;
            }
            get
            {
                return _connectionCount;
            }
        }

        #endregion

        #region Internal/override methods

        /// <summary>
        /// The count is stored before the hook runs, so an override of OnClientOpen already reads
        /// the updated ConnectionCount.
        /// </summary>
        internal void OnClientOpen(String clientId, Int32 connectionCount)
        {
            this.ConnectionCount = connectionCount;
            this.OnClientOpen(clientId);
        }

        protected virtual void OnClientOpen(String clientId)
        {
        }

        internal void OnClientClose(String clientId, Int32 connectionCount)
        {
            this.ConnectionCount = connectionCount;
            this.OnClientClose(clientId);
        }

        protected virtual void OnClientClose(String clientId)
        {
        }

        #endregion
    }
}
