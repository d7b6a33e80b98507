/*
 * Plugin kinds, native or virtual, with None as the zero default.
 */
namespace Zalbevan.Service;

public enum PluginTypeName
{
    None,
    Native,
    Virtual
}
