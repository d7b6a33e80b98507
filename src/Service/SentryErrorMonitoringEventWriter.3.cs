/*
 * Handles each Sentry event before it is sent. It logs a one-line summary, writes the event's data
 * as a JSON file under the log directory, and then decides whether the event goes on to Sentry.
 * ExtractException turns an exception and its chain of inner exceptions into nested dictionaries.
 */
namespace Zalbevan.Service
{
    using System.Collections.Generic;
    using System.IO;

    using Sentry;
    using Sentry.Extensibility;
    using Sentry.Protocol;

    public partial class SentryErrorMonitoringEventWriter : ISentryEventProcessor
    {
        public SentryEvent Process(SentryEvent sentryEvent)
        {
            // A failure while logging or writing the file is caught here, so the event still
            // reaches the build check below.
            try
            {
                var eventId = sentryEvent.EventId;

                var eventIdString = eventId.ToString();
                var processId = System.Environment.ProcessId;

                // An exception takes precedence over the message. Without one, the formatted
                // message is used, then the raw message, then an empty string.
                var message = sentryEvent.Exception is not null
                                  ? $"{sentryEvent.Exception.GetType().FullName}: {sentryEvent.Exception.Message}"
                                  : sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message ?? "";

                var level = sentryEvent.Level;

                Tracer.Error($"[Sentry] [{level}]: {message} [{eventIdString}]");

                // The file name sorts by time and records the crash/nonfatal kind, level, process
                // and event id, for example "<time>-Crash-Error-1234-<id>.json".
                var sentryEventPath = System.IO.Path.Combine(Tracer.GetLogFileDirectory(), "SentryEvents",
                                              $"{Tracer.GetDateTime()}-" +
                                              $"{((sentryEvent.Exception is not null) ? "Crash" : "Nonfatal")}-" +
                                              $"{level}-" +
                                              $"{processId}-" +
                                              $"{eventIdString}.json");

                var data = ExtractEventData(sentryEvent, eventIdString);
                JsonHelpers.SerializeAnyObjectToFile(data, sentryEventPath);
            }
            catch (System.Exception e)
            {
                Tracer.Error(e, "[Sentry] Failed to write Sentry event to local file.");
            }

            // Only non-internal builds pass the event on; internal builds keep just the local copy
            // written above.
            if (!SentryErrorMonitoring.IsInternalBuild)
            {
                return sentryEvent;
            }

            // Drop the event
            return null;
        }

        private static Dictionary<string, object> ExtractException(System.Exception exception)
        {
            var result = new Dictionary<string, object>
            {
                ["Type"] = exception.GetType().FullName,
                ["Message"] = exception.Message,
                ["StackTrace"] = exception.StackTrace,
                ["Source"] = exception.Source,
                ["HResult"] = exception.HResult,
            };

            // The recursion goes one level per inner exception. An AggregateException contributes
            // only its first inner exception through this property.
            if (exception.InnerException is not null)
            {
                result["InnerException"] = ExtractException(exception.InnerException);
            }

            return result;
        }
    }
}
