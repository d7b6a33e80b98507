/*
 * Severity levels running from None through Normal and Warning to Error.
 */
namespace Zalbevan.Service;

public enum PluginConditionStatus
{
    None,
    Normal,
    Warning,
    Error,
}
