/*
 * Categories for telemetry events, numbered implicitly from zero in declaration order.
 */
namespace Zalbevan;

public enum ScarifTelemetryEventCategory
{
    device,
    app,
    report,
    config,
    usage,
    Product,
    UserAction,
}
