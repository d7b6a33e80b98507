namespace Zalbevan
{
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;

    public class ScarifTelemetryEvent : ScarifTelemetryObject
    {
        private readonly ScarifTelemetryEventCategory eventCategory;
        private readonly ScarifTelemetryEventId eventId;

        public ScarifTelemetryEventCategory EventCategory => this.eventCategory;

        public ScarifTelemetryEventId EventId => this.eventId;

        public ScarifTelemetryEvent()
            : base(default(bool?), false)
        {
        }

        public ScarifTelemetryEvent(bool isEnabled, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId)
            : base(isEnabled, ScarifTelemetry.IsEventUnconsented(telemetryEventId.ToString()))
        {
            this.eventCategory = telemetryEventCategory;
            this.eventId = telemetryEventId;
        }

        protected override void TrackObject(
            IDictionary<string, string> properties,
            IDictionary<string, int> numericProperties,
            IDictionary<string, JObject> jobjectProperties,
            IDictionary<string, double> metrics)
        {
            ScarifTelemetry.Instance.TrackEvent(
                this.EventCategory,
                this.EventId,
                properties,
                numericProperties,
                jobjectProperties,
                metrics);
        }
    }
}
