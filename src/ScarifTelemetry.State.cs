/*
 * The two pieces of ScarifTelemetry that its file calls but does not hold: the telemetry state
 * derived from the two per-application switches, and the test for events that are kept while
 * telemetry is off.
 */
namespace Zalbevan
{
    using System;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    public partial class ScarifTelemetry
    {
        /// <summary>
        /// Telemetry is on only while both applications allow it, so turning it off in either one
        /// stops it.
        /// </summary>
        private void SetCorrectTelemetryState()
        {
            this.IsEnabled = this._enableTelemetry && this._enableTelemetryOptionsPlus;
            Tracer.Trace($"ScarifTelemetry: Telemetry enabled: {this.IsEnabled}");
        }

        /// <summary>True when the current batch holds an event that is recorded without consent (see IsEventUnconsented).</summary>
        private Boolean BatchContainsUnconsentedEvents()
        {
            lock (this._currentBatchLock)
            {
                return this.TryGetCurrentBatchEvents(out var eventsArray)
                    && eventsArray.OfType<JObject>().Any(jsonEvent => IsEventUnconsented(jsonEvent.Value<String>("EventName")));
            }
        }
    }
}
