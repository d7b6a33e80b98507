/*
 * Adapts Sentry's file-backed diagnostic logger to the IDiagnosticLogger interface, forwarding
 * enablement checks and log calls to it.
 */
using System;
using Sentry;
using Sentry.Extensibility;
using Sentry.Infrastructure;

internal class FileDiagnosticAdapter : IDiagnosticLogger
{
    private readonly FileDiagnosticLogger innerLogger;

    public FileDiagnosticAdapter(string logFilePath)
    {
        this.innerLogger = new FileDiagnosticLogger(logFilePath, false);
    }

    public bool IsEnabled(SentryLevel level) => this.innerLogger.IsEnabled(level);

    public void Log(SentryLevel level, string message, Exception? exception = null, params object[] args)
    {
        // A disposed inner logger throws ObjectDisposedException, which is dropped so logging
        // cannot fail the caller; other exceptions still propagate.
        try
        {
            this.innerLogger.Log(level, message, exception, args);
        }
        catch (ObjectDisposedException)
        {
            // No-op for diagnostic logging
        }
    }
}
