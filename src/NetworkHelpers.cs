namespace Zalbevan
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public static class NetworkHelpers
    {
        /// <summary>A TCP port on the loopback address that is free now, or 0 when none is.</summary>
        public static Int32 GetFreeTcpPort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (SocketException ex)
            {
                Tracer.Warning(ex, "No free TCP port");
                return 0;
            }
        }

        /// <summary>True when nothing listens on this TCP port.</summary>
        public static Boolean IsTcpPortFree(this Int32 port) => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port);
    }
}
