/*
 * Event data for a changed plugin, taking its name and application name.
 */
namespace Zalbevan.Service
{
    public class PluginChangedEventArgs : PluginEventArgs
    {
        public PluginChangedEventArgs(Plugin plugin) : base(plugin)
        {
        }
    }
}
