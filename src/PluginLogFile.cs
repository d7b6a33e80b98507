namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>A plugin's own log file; plugins that keep none leave Plugin.Log null.</summary>
    public class PluginLogFile
    {
        /// <summary>How much of the end of a plugin log an error report carries.</summary>
        public const Int32 PluginLogSentryMaxLines = 64 * 1024;

        /// <summary>The log file of the named plugin: Plugins/{name}.log in the log directory.</summary>
        public static String GetLogFilePath(String pluginName) => Path.Combine(Tracer.GetLogFileDirectory(), "Plugins", $"{pluginName}.log");
    }
}
