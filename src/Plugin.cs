/*
 * The base class of every plugin. The loader creates the one subclass a plugin assembly holds,
 * hands it its ClientApplication through HandleLoad and then sets PluginFilePath by reflection.
 */
namespace Zalbevan
{
    using System;

    public class Plugin
    {
        public Plugin()
        {
            // The name is known right after construction: the class name without a trailing "Plugin".
            var typeName = this.GetType().Name;
            this.Name = typeName.Length > 6 && typeName.EndsWith("Plugin", StringComparison.Ordinal) ? typeName.Substring(0, typeName.Length - 6) : typeName;
        }

        public String Name { get; }

        public PluginLogFile Log { get; protected set; }

        /// <summary>The plugin file path the loader sets by reflection.</summary>
        public String PluginFilePath { get; private set; }

        /// <summary>The same file path under the name PluginContext reads.</summary>
        public String AssemblyFilePath => this.PluginFilePath;

        public PluginPackage PluginPackage { get; internal set; }

        public Boolean IsEnabled { get; internal set; } = true;

        /// <summary>True for a plugin that stands for no application of its own.</summary>
        public virtual Boolean HasNoApplication => false;

        public ClientApplication ClientApplication { get; private set; }

        protected virtual void LoadConfiguration()
        {
        }

        public virtual Boolean Install() => true;

        public virtual Boolean InstallWithRetries() => this.Install();

        public virtual Boolean InstallAsAdmin() => this.Install();

        public virtual Boolean Uninstall() => true;

        public virtual Boolean UninstallWithRetries() => this.Uninstall();

        public virtual Boolean UninstallAsAdmin() => this.Uninstall();

        /// <summary>The first half of the load handshake (PluginExtensions.InvokeInternalLoad).</summary>
        private Boolean HandleLoad(INativeApi nativeApi, ClientApplication clientApplication)
        {
            this.ClientApplication = clientApplication;
            this.LoadConfiguration();
            return clientApplication != null;
        }
    }
}
