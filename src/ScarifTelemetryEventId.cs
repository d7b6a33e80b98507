/*
 * Identifiers for telemetry events such as sign-in, device connection, firmware updates, package
 * installs and profile changes.
 */
namespace Zalbevan;

public enum ScarifTelemetryEventId
{
    /// <summary>
    /// Values count up implicitly from zero, so inserting or reordering members renumbers every
    /// later one.
    /// </summary>
    signin,
    signout,
    overlay,
    connect,
    disconnect,
    application_switching,
    haptics,
    plugin_use,
    pluginnotloaded,
    fw_update_start,
    fw_update_success,
    fw_update_error,
    package_install,
    package_uninstall,
    auto_start,
    profile_add,
    profile_remove,
    lps_button_click,
    lps_encoder_use,
    button_map,
    analytics,
    rating,
    AnalyticsStateChanged,
    PluginUserFeedback,
}
