/*
 * Event arguments that carry a plugin name: the abstract base stores the name read-only, and the
 * changed-event type only forwards it to the base.
 */
namespace Zalbevan.Service
{
    using System;

    public class PluginChangedEventArgs : PluginEventArgs
    {
        public PluginChangedEventArgs(String pluginName)
            : base(pluginName)
        {
        }
    }

    public abstract class PluginEventArgs : EventArgs
    {
        private readonly String _pluginName;

        public String PluginName => this._pluginName;

        public PluginEventArgs(String pluginName)
        {
            this._pluginName = pluginName;
        }
    }
}
