namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    public class ScarifTelemetryEvent : ScarifTelemetryObject
    {
        private readonly ScarifTelemetryEventCategory _eventCategory;

        private readonly ScarifTelemetryEventId _eventId;

        public ScarifTelemetryEvent()
            : base(null, false)
        {
        }

        public ScarifTelemetryEvent(bool isEnabled, ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId)
            : base(isEnabled, ScarifTelemetry.IsEventUnconsented(telemetryEventId.ToString()))
        {
            try
            {
                this._eventCategory = telemetryEventCategory;
                this._eventId = telemetryEventId;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ScarifTelemetryEvent.ScarifTelemetryEvent|ERROR");
            }
        }

        public ScarifTelemetryEventCategory EventCategory => this._eventCategory;

        public ScarifTelemetryEventId EventId => this._eventId;

        protected override void TrackObject(IDictionary<string, string> properties, IDictionary<string, int> numericProperties, IDictionary<string, JObject> jobjectProperties, IDictionary<string, double> metrics)
        {
            ScarifTelemetry.Instance.TrackEvent(this.EventCategory, this.EventId, properties, numericProperties, jobjectProperties, metrics);
        }
    }
}
