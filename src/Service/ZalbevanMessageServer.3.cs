using System;

namespace Zalbevan.Service
{
    /// <summary>
    /// Base event arguments for Zalbevan message server events, carrying the server name.
    /// </summary>
    public abstract class ZalbevanMessageServerEventArgs : EventArgs
    {
        /// <summary>
        /// Set once by the constructor and read-only afterwards.
        /// </summary>
        private readonly String m_serverName;

        /// <summary>
        /// Server name attribute
        /// </summary>
        public String ServerName => m_serverName;

        /// <summary>
        /// Protected, so only the started and stopped argument types build it.
        /// </summary>
        protected ZalbevanMessageServerEventArgs(String serverName)
        {
            m_serverName = serverName;
        }
    }

    /// <summary>
    /// Zalbevan Message Server Started
    /// </summary>
    public class ZalbevanMessageServerStartedEventArgs : ZalbevanMessageServerEventArgs
    {
        public ZalbevanMessageServerStartedEventArgs(String serverName) :
            base(serverName)
        {
        }
    }

    /// <summary>
    /// Zalbevan Message Server Stopped
    /// </summary>
    public class ZalbevanMessageServerStoppedEventArgs : ZalbevanMessageServerEventArgs
    {
        public ZalbevanMessageServerStoppedEventArgs(String serverName) :
            base(serverName)
        {
        }
    }
}
