/*
 * Holds the port file path, relative to the temp directory, that WebSocketMultiClient reads.
 */
namespace Zalbevan.Service
{
    using System;

    public static class WebSocketMultiServer
    {
        public static readonly String PortFileName = "services/tempPort";
    }
}
