/*
 * Writes a JSON diagnostic record of every Sentry event into an errormondiag folder under the log
 * directory, and drops the event when the build is internal. Process builds a one-line summary and
 * logs it. It picks a reason tag from whether an exception is attached, then serializes the
 * extracted event data to a file named from time, reason, level, process id and event id. Any
 * failure while recording is logged and swallowed, so the send decision is always reached.
 */
namespace Zalbevan.Service
{
    using global::Sentry.Extensibility;
    using global::Sentry.Protocol;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public partial class SentryErrorMonitoringEventWriter : ISentryEventProcessor
    {
        public global::Sentry.SentryEvent Process(global::Sentry.SentryEvent sentryEvent)
        {
            try
            {
                var id = sentryEvent.EventId.ToString();
                var message = (sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message) ?? string.Empty;

                if (sentryEvent.Exception != null)
                {
                    // An attached exception replaces the message text, so the summary shows the
                    // exception's type and message instead.
                    message = sentryEvent.Exception.GetType().FullName + " : " + sentryEvent.Exception.Message;
                }

                //emit event log
                Tracer.Error($"[SENTRY EVENT] {id} : {message}, level={sentryEvent.Level}");

                string reason;
                if (sentryEvent.Exception != null)
                {
                    reason = "captured_exception";
                }
                else
                {
                    reason = "captured_error";
                }

                var processId = Environment.ProcessId;
                // The process id and event id in the name keep records from different processes
                // and events in separate files.
                var filePath = Path.Combine(Tracer.GetLogFileDirectory(), "errormondiag", $"{Tracer.GetDateTime()}_{reason}_{sentryEvent.Level}_{processId}_{id}.json");

                JsonHelpers.SerializeAnyObjectToFile(ExtractEventData(sentryEvent, id), filePath);

            }
            catch (Exception ex)
            {
                // The exception is only logged, so a failed record never stops the event from
                // being returned below.
                Tracer.Error(ex, "Error in SentryErrorMonitoringEventWriter.Process");
            }

            //don't allow sending sentry events from internal client
            return SentryErrorMonitoring.IsInternalBuild ? null : sentryEvent;
        }

        /// <summary>
        /// Builds a nested dictionary of type, message, stack, source and HRESULT, recursing
        /// through InnerException so the whole chain is kept; recursion ends at the first exception
        /// with no inner one.
        /// </summary>
        private static Dictionary<string, object> ExtractException(Exception exception)
        {
            var exceptionData = new Dictionary<string, object>
            {
                { "type", exception.GetType().FullName },
                { "message", exception.Message },
                { "stack", exception.StackTrace },
                { "source", exception.Source },
                { "hresult", exception.HResult },
            };

            if (exception.InnerException != null)
            {
                exceptionData["innerException"] = ExtractException(exception.InnerException);
            }

            return exceptionData;
        }
    }
}
