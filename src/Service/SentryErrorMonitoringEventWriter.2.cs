/*
 * Records each outgoing Sentry event locally before deciding whether Sentry may send it. Process
 * writes a one-line summary to the trace log, then serializes the extracted event data to a JSON
 * file under the log directory's "submitted-events" folder. Any failure while writing is logged
 * and swallowed, so the event is still returned or dropped as usual. ExtractException turns an
 * exception chain into nested dictionaries for serialization.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Sentry;
    using Sentry.Extensibility;
    using Sentry.Protocol;

    public partial class SentryErrorMonitoringEventWriter : ISentryEventProcessor
    {
        public SentryEvent Process(SentryEvent sentryEvent)
        {
            var generatedEventId = String.Empty;

            try
            {
                var eventId = sentryEvent.EventId.ToString();
                // Uses the exception type and message when one exists, otherwise the formatted
                // message, then the raw message, then an empty string.
                var eventMessage = sentryEvent.Exception is Exception exception
                                   ? $"{exception.GetType().FullName}: {exception.Message}"
                                   : sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message ?? "";
                
                Tracer.Error($"SENTRY: [{sentryEvent.Level}] {eventMessage}, event-id: {eventId}");
                
                generatedEventId = (sentryEvent.Exception is not null) ? "EXCEPTION " : "EVENT ";

                // Adding the process id and event id keeps file names apart between processes and
                // events.
                var logFileName = Path.Combine(Tracer.GetLogFileDirectory(), "submitted-events", $"{Tracer.GetDateTime()}-{generatedEventId}-{sentryEvent.Level}-{Environment.ProcessId}-{eventId}.json");

                JsonHelpers.SerializeAnyObjectToFile(ExtractEventData(sentryEvent, eventId), logFileName);
            }
            catch (Exception ex)
            {
                // We don't want any exceptions while everything is being handled
                Tracer.Error(ex, "Failed to write sentry event to file");
            }

            // A null return makes Sentry discard the event, so internal builds keep only the local
            // file.
            if (!SentryErrorMonitoring.IsInternalBuild)
            {
                return sentryEvent;
            }

            return null;
        }

        private static Dictionary<String, Object> ExtractException(Exception exception)
        {
            var result = new Dictionary<String, Object>
            {
                ["type"] = exception.GetType().FullName,
                ["message"] = exception.Message,
                ["stacktrace"] = exception.StackTrace,
                ["source"] = exception.Source,
                ["hresult "] = exception.HResult
            };

            if (exception.InnerException is not null)
            {
                // Recursion nests one dictionary per inner exception; an exception with one inner
                // exception gives one "inner" entry.
                result["inner"] = ExtractException(exception.InnerException);
            }

            return result;
        }
    }
}
