/*
 * Capabilities a plugin can declare, such as having an application or needing admin rights.
 */
namespace Zalbevan.Service;

[Flags]
public enum PluginCapabilityNames
{
    None = 0,
    HasApplication,
    ActivatesApplication,
    RequiresAdminInstallation,
    RequiresAdminUninstallation,
    RequireApplicationCloseOnInstallWin,
    RequireApplicationCloseOnInstallMac,
    HasHapticMapping,
    RequestsUserFeedback,
}
