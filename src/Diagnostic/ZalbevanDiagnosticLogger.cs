/*
 * Wraps Sentry's FileDiagnosticLogger as an IDiagnosticLogger. Level checks and messages are
 * passed straight through, but an ObjectDisposedException thrown while writing is discarded, so a
 * log call made after the file logger is disposed does not throw.
 */
namespace Zalbevan.Diagnostic
{
    using System;

    using Sentry;
    using Sentry.Extensibility;
    using Sentry.Infrastructure;

    internal class ZalbevanDiagnosticLogger : IDiagnosticLogger
    {
        private readonly FileDiagnosticLogger _logger;

        public ZalbevanDiagnosticLogger(String file) => this._logger = new FileDiagnosticLogger(file, false);

        public Boolean IsEnabled(SentryLevel level) => this._logger.IsEnabled(level);

        public void Log(SentryLevel level, String message, Exception exception = null, params Object[] args)
        {
            try
            {
                this._logger.Log(level, message, exception, args);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
