/*
 * Defines five lowercase telemetry event categories, implicitly numbered zero through four in
 * declaration order.
 */
namespace Zalbevan
{
    public enum ScarifTelemetryEventCategory
    {
        device,
        app,
        report,
        config,
        usage
    }
}
