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
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to ensure telemetry service is initialized.");
            }

            return new ScarifTelemetryEvent();
        }
    }
}
