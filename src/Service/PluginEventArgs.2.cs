/*
 * Event data carrying a plugin's name and its application name; PluginChangedEventArgs is the
 * concrete form built from a Plugin.
 */
namespace Zalbevan.Service
{
    using System;

    public class PluginChangedEventArgs : PluginEventArgs
    {
        public PluginChangedEventArgs(Plugin plugin) : base(plugin)
        {
        }
    }

    public abstract class PluginEventArgs : EventArgs
    {
        public String PluginName { get; }

        public String ApplicationName { get; }

        protected PluginEventArgs(String pluginName, String applicationName)
        {
            this.PluginName = pluginName;
            this.ApplicationName = applicationName;
        }

        /// <summary>
        /// The application name comes from GetApplicationName, so it is null when the plugin has no
        /// application.
        /// </summary>
        protected PluginEventArgs(Plugin plugin)
            : this(plugin.Name, plugin.GetApplicationName())
        {
        }
    }
}
