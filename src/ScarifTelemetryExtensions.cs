namespace Zalbevan
{
    using System;

    public static class ScarifTelemetryExtensions
    {
        public static ScarifTelemetryEvent CreateEvent(
            this ScarifTelemetry scarifTelemetry,
            ScarifTelemetryEventCategory telemetryEventCategory,
            ScarifTelemetryEventId telemetryEventId)
        {
            try
            {
                return new ScarifTelemetryEvent(scarifTelemetry.IsEnabled, telemetryEventCategory, telemetryEventId);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ScarifTelemetry.CreateEvent|ERROR");
                return new ScarifTelemetryEvent();
            }
        }
    }
}
