/*
 * Processes each Sentry event by building a one-line summary (exception type and message, or the
 * message text), logging it at error level and serializing the event's extracted data to a JSON
 * file. Exceptions are turned into nested dictionaries, one level per inner exception. Any failure
 * while logging or writing is logged and swallowed, so the event is still returned.
 */
using System;
using System.Collections.Generic;

using Tracer = PluginLog;

namespace Zalbevan.Service
{
    using System.IO;
    using Sentry;
    using Sentry.Extensibility;

    // Sentry event processor that writes captured messages and exceptions to the local telemetry log directory
    public partial class SentryTelemetryEventWriter : ISentryEventProcessor
    {
        public SentryEvent Process(SentryEvent sentryEvent)
        {
            try
            {
                var eventid = sentryEvent.EventId.ToString() ?? "";
                // Prefers the formatted message over the raw template; falls back to an empty
                // string when neither exists.
                var exmessage = sentryEvent.Exception != null ? $"Exception: {sentryEvent.Exception.GetType().FullName}: {sentryEvent.Exception.Message}" : sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message ?? "";
                // Despite its name, this becomes part of the file name, not a folder.
                var subDir = sentryEvent.Exception != null ? "Exceptions" : "Messages";
                Tracer.Error($"Level:{sentryEvent.Level}...{exmessage} {eventid}...");
                var pid = Environment.ProcessId;
                // Example file name: "<datetime>_Exceptions_Error_1234_<eventid>.json" under the
                // log directory's Telemetry folder.
                var fileDir = Path.Combine(Tracer.GetLogFileDirectory(), "Telemetry", $"{Tracer.GetDateTime()}_{subDir}_{sentryEvent.Level}_{pid}_{eventid}.json");
                JsonHelpers.SerializeAnyObjectToFile(ExtractEventData(sentryEvent, eventid), fileDir);                
            } 
            catch (Exception ex) 
            {
                Tracer.Error(ex, "SentryTelemetryEventWriter.Process - exception");
            }
            // Every event is also written to the local telemetry log directory as a JSON document.
            // Internal builds drop the event; other builds pass it on to Sentry.
            return SentryTelemetry.IsInternalBuild ? null : sentryEvent;
        }

        private static Dictionary<string, object> ExtractException(Exception exception)
        {
            var result = new Dictionary<string, object>
            {
                { "Type", exception.GetType().FullName },
                { "Message", exception.Message },
                { "StackTrace", exception.StackTrace },
                { "Source", exception.Source },
                { "HResult", exception.HResult }
            };

            if (exception.InnerException != null)
            {
                // Recursion nests each inner exception under its parent, following the whole
                // chain.
                result["InnerException"] = ExtractException(exception.InnerException);
            }

            return result;
        }
    }
}
