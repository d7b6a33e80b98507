/*
 * The data the event writer puts into each local copy of a Sentry event.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class SentryErrorMonitoringEventWriter
    {
        /// <summary>
        /// The event's id, time, level, message, tags, contexts, release, environment and user id,
        /// plus the exception chain when the event has one.
        /// </summary>
        private static Object ExtractEventData(global::Sentry.SentryEvent sentryEvent, String id)
        {
            var data = new Dictionary<String, Object>
            {
                { "id", id },
                { "timestamp", sentryEvent.Timestamp.UtcDateTime.ToString("o") },
                { "level", sentryEvent.Level?.ToString() },
                { "message", sentryEvent.Message?.Formatted ?? sentryEvent.Message?.Message },
                { "tags", sentryEvent.Tags.ToDictionary(tag => tag.Key, tag => tag.Value) },
                { "contexts", sentryEvent.Contexts.ToDictionary(context => context.Key, context => context.Value) },
                { "release", sentryEvent.Release },
                { "environment", sentryEvent.Environment },
                { "user", sentryEvent.User?.Id },
            };

            if (sentryEvent.Exception != null)
            {
                data["exception"] = ExtractException(sentryEvent.Exception);
            }

            return data;
        }
    }
}
