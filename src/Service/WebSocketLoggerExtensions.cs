namespace Zalbevan.Service
{
    using WebSocketSharp;

    public static class WebSocketLoggerExtensions
    {
        /// <summary>Sends every message of the web socket library, down to its trace level, to the program's log.</summary>
        public static void EnableTraces(this Logger logger)
        {
            logger.Level = LogLevel.Trace;
            logger.Output = (data, path) => Tracer.Trace($"WebSocketSharp {data.Level}: {data.Message}");
        }
    }
}
