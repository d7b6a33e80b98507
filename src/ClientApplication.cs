/*
 * The base class of the application side of a plugin: the loader creates the one subclass a plugin
 * assembly holds and joins it to its Plugin through HandleLoad.
 */
namespace Zalbevan
{
    using System;

    public class ClientApplication
    {
        public Plugin Plugin { get; private set; }

        public virtual String[] GetProcessNamesToCloseBeforeInstall(Int32 reserved) => Array.Empty<String>();

        public virtual String[] GetProcessNamesToCloseBeforeUninstall(Int32 reserved) => Array.Empty<String>();

        /// <summary>The second half of the load handshake (PluginExtensions.InvokeInternalLoad).</summary>
        private Boolean HandleLoad(Plugin plugin, INativeApi nativeApi)
        {
            this.Plugin = plugin;
            return plugin != null;
        }
    }
}
