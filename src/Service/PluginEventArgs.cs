/*
 * Base event data that holds a plugin's name and application name, copied once at construction.
 * The Plugin overload takes both values from the plugin, and the application name is null when the
 * plugin has no application.
 */
namespace Zalbevan.Service
{
    using System;

    public abstract class PluginEventArgs : EventArgs
    {
        private readonly String _pluginName;
        private readonly String _applicationName;

        public String PluginName => this._pluginName;

        public String ApplicationName => this._applicationName;

        protected PluginEventArgs(String pluginName, String applicationName)
        {
            this._pluginName = pluginName;
            this._applicationName = applicationName;
        }

        protected PluginEventArgs(Plugin plugin) : this(plugin.Name, plugin.GetApplicationName())
        {
        }
    }
}
