/*
 * Derives from Plugin without adding or overriding any members.
 */
namespace Zalbevan
{
    public class SystemPlugin : Plugin
    {
    }
}
