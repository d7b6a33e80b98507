/*
 * The program's log: every line goes to one log file per process in the log directory (the "Logs"
 * folder of the data directory) and, for warnings and errors, to the standard error stream too.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;

    public static class Tracer
    {
        private static readonly Object _lock = new Object();

        private static StreamWriter _writer;

        private static Boolean _opened;

        /// <summary>Raised when a logging option changes; IsWebSocketLoggingEnabled then tells the new state.</summary>
#pragma warning disable CS0067 // no logging option is changed at run time yet
        public static event EventHandler<LoggingEnabledChangedEventArgs> LoggingEnabledChanged;
#pragma warning restore CS0067

        public static String LogFilePath { get; private set; }

        public static String GetLogFileDirectory() => Path.Combine(Helpers.GetZalbevanDataDirectory(), "Logs");

        /// <summary>The current local time in a form that can stand inside a file name.</summary>
        public static String GetDateTime() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");

        /// <summary>Web socket and control-bus messages are written to files when the Logging.WebSocketMessages setting is true.</summary>
        public static Boolean IsWebSocketLoggingEnabled() => ZalbevanSettings.Instance.Get("WebSocketMessages", false, "Logging");

        public static void Trace(String message) => Write("TRACE", message, null);
        public static void Trace(Exception ex, String message) => Write("TRACE", message, ex);
        public static void Trace(String message, Exception ex) => Write("TRACE", message, ex);
        public static void Trace(String format, params Object[] args) => Write("TRACE", Format(format, args), null);

        public static void Verbose(String message) => Write("VERBOSE", message, null);
        public static void Verbose(Exception ex, String message) => Write("VERBOSE", message, ex);
        public static void Verbose(String message, Exception ex) => Write("VERBOSE", message, ex);
        public static void Verbose(String format, params Object[] args) => Write("VERBOSE", Format(format, args), null);

        public static void Warning(String message) => Write("WARNING", message, null);
        public static void Warning(Exception ex, String message) => Write("WARNING", message, ex);
        public static void Warning(String message, Exception ex) => Write("WARNING", message, ex);
        public static void Warning(String format, params Object[] args) => Write("WARNING", Format(format, args), null);

        public static void Error(String message) => Write("ERROR", message, null);
        public static void Error(Exception ex) => Write("ERROR", ex?.Message, ex);
        public static void Error(Exception ex, String message) => Write("ERROR", message, ex);
        public static void Error(String message, Exception ex) => Write("ERROR", message, ex);
        public static void Error(String format, params Object[] args) => Write("ERROR", Format(format, args), null);

        private static String Format(String format, Object[] args)
        {
            try
            {
                return args == null || args.Length == 0 ? format : String.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + String.Join(", ", args);
            }
        }

        private static void Write(String level, String message, Exception ex)
        {
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(Environment.CurrentManagedThreadId).Append("] ")
                .Append(level).Append(' ').Append(message);
            if (ex != null)
            {
                line.Append(Environment.NewLine).Append(ex);
            }

            lock (_lock)
            {
                try
                {
                    if (!_opened)
                    {
                        _opened = true;
                        var directory = GetLogFileDirectory();
                        Directory.CreateDirectory(directory);
                        LogFilePath = Path.Combine(directory, $"{Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName}_{GetDateTime()}_{Environment.ProcessId}.log");
                        _writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                    }

                    _writer?.WriteLine(line);
                }
                catch (Exception)
                {
                    // Logging must never fail the caller.
                }

                if (level == "ERROR" || level == "WARNING")
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }

    public class LoggingEnabledChangedEventArgs : EventArgs
    {
    }
}
