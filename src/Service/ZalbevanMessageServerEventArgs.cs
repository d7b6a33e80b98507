/*
 * Event arguments for server start and stop notifications: the base keeps the server name
 * read-only, and the two subclasses add nothing but their distinct type.
 */
namespace Zalbevan.Service
{
    using System;

    public abstract class ZalbevanMessageServerEventArgs : EventArgs
    {
        private readonly String _serverName;
        public String ServerName => this._serverName;

        protected ZalbevanMessageServerEventArgs(String serverName) => this._serverName = serverName;
    }

    public class ZalbevanMessageServerStartedEventArgs : ZalbevanMessageServerEventArgs
    {
        public ZalbevanMessageServerStartedEventArgs(String serverName) : base(serverName)  { }
    }

    public class ZalbevanMessageServerStoppedEventArgs : ZalbevanMessageServerEventArgs
    {
        public ZalbevanMessageServerStoppedEventArgs(String serverName) : base(serverName) { }
    }
}
