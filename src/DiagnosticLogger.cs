/*
 * Sends the Sentry SDK's diagnostic output to a file through FileDiagnosticLogger. Level checks
 * pass through unchanged, and a log call made after the file logger has been disposed is dropped
 * rather than thrown.
 */
using System;
using Sentry;
using Sentry.Extensibility;
using Sentry.Infrastructure;

namespace Zalbevan
{
    internal class DiagnosticLogger : IDiagnosticLogger
    {
        private readonly FileDiagnosticLogger _logger;

        public DiagnosticLogger(String filePath)
        {
            this._logger = new FileDiagnosticLogger(filePath, false);
        }

        public Boolean IsEnabled(SentryLevel level)
        {
            return this._logger.IsEnabled(level);
        }

        public void Log(SentryLevel logLevel, String message, Exception exception = null, params Object[] args)
        {
            try
            {
                // A message logged after the file logger is disposed is dropped instead of
                // throwing into the SDK's caller.
                this._logger.Log(logLevel, message, exception, args);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
