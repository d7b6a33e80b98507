/*
 * Plugin conditions: normal, updates available, accepted as unsafe, or disabled with a cause.
 */
namespace Zalbevan.Service;

public enum PluginCondition
{
    None = 0,
    Normal,
    CriticalUpdateAvailable,
    AcceptedUnsafe,
    AcceptedSecurityUpdateAvailable,
    DisabledUnsafe,
    DisabledSecurityUpdateAvailable,
    DisabledCrashed,
}
