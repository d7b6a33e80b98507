/*
 * Keeps the service's plugins: at start it loads every plugin installed in the plugins folder
 * (one folder per plugin, named after the package) through PluginAssemblyLoader inside a
 * PluginCrashChecker, leaving out a plugin whose crash marker survived a crashed run. It installs
 * signed packages (check, unpack, load, install hook), uninstalls, reloads and unloads plugins on
 * request, reloads a plugin when its file changes, keeps the DeveloperMode setting and unloads all
 * plugins when the service stops. Library packages of other types go to the folder of their type.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>Plugins are kept under their package names (the names of their folders).</summary>
    public sealed class PluginManager : IDisposable
    {
        public const String PluginsDirectoryName = "Plugins";

        private const String DeveloperModeSettingName = "DeveloperMode";

        private readonly Object _lock = new Object();

        private readonly DictionaryNoCase<PluginContext> _plugins = new DictionaryNoCase<PluginContext>();

        private readonly DictionaryNoCase<PluginConditionInfo> _pluginConditions = new DictionaryNoCase<PluginConditionInfo>();

        private readonly INativeApi _nativeApi;

        /// <summary>The plugins folder is "Plugins" in the data folder unless another is given.</summary>
        public PluginManager(String pluginsDirectoryPath = null, INativeApi nativeApi = null)
        {
            this.PluginsDirectoryPath = Path.GetFullPath(pluginsDirectoryPath ?? Path.Combine(Helpers.GetZalbevanDataDirectory(), PluginsDirectoryName));
            this._nativeApi = nativeApi;
            Directory.CreateDirectory(this.PluginsDirectoryPath);
        }

        public String PluginsDirectoryPath { get; }

        /// <summary>The server that web extension plugins get the channel of their browser on (none: they get none).</summary>
        public ZalbevanMessageServer MessageServer { get; set; }

        /// <summary>Raised after a plugin is loaded.</summary>
        public event EventHandler<PluginContext> PluginLoaded;

        /// <summary>Raised before a plugin is unloaded.</summary>
        public event EventHandler<PluginContext> PluginUnloading;

        public IReadOnlyList<PluginContext> Plugins
        {
            get
            {
                lock (this._lock)
                {
                    return this._plugins.Values.ToList();
                }
            }
        }

        public Boolean IsDeveloperMode => ServiceHelpers.IsDeveloperMode;

        public Boolean TryGetPlugin(String pluginName, out PluginContext pluginContext)
        {
            lock (this._lock)
            {
                return this._plugins.TryGetValueSafe(pluginName, out pluginContext);
            }
        }

        /// <summary>The condition of a loaded plugin, or of one that was kept out after a crash.</summary>
        public Boolean TryGetPluginCondition(String pluginName, out PluginConditionInfo pluginCondition)
        {
            lock (this._lock)
            {
                return this._pluginConditions.TryGetValueSafe(pluginName, out pluginCondition);
            }
        }

        /// <summary>Loads every plugin installed in the plugins folder; a plugin that crashed the last run stays out.</summary>
        public Int32 LoadAll()
        {
            var count = 0;
            foreach (var directoryPath in Directory.GetDirectories(this.PluginsDirectoryPath).OrderBy(d => d, StringComparer.Ordinal))
            {
                if (this.TryLoadPluginFromDirectory(directoryPath, true, out _) == ZalbevanErrorCodes.Success)
                {
                    count++;
                }
            }

            Tracer.Trace($"PluginManager: {count} plugin(s) loaded from '{this.PluginsDirectoryPath}'");
            return count;
        }

        /// <summary>Unloads the plugin if it is loaded and loads it again from its folder.</summary>
        public ZalbevanErrorCodes LoadOrReloadPlugin(String pluginName)
        {
            var directoryPath = this.GetPluginDirectoryPath(pluginName);
            if (directoryPath == null || !Directory.Exists(directoryPath))
            {
                Tracer.Warning($"PluginManager: plugin '{pluginName}' is not installed");
                return ZalbevanErrorCodes.NotFound;
            }

            lock (this._lock)
            {
                this.UnloadPlugin(pluginName);
                return this.TryLoadPluginFromDirectory(directoryPath, false, out _);
            }
        }

        public ZalbevanErrorCodes UnloadPlugin(String pluginName)
        {
            PluginContext pluginContext;
            lock (this._lock)
            {
                if (!this._plugins.Remove(pluginName ?? String.Empty, out pluginContext))
                {
                    return ZalbevanErrorCodes.NotFound;
                }

                this._pluginConditions.Remove(pluginName);
            }

            this.PluginUnloading?.Invoke(this, pluginContext);
            if (pluginContext.Plugin is WebExtensionPlugin webExtensionPlugin)
            {
                this.MessageServer?.RemoveChannel(WebExtensionPlugin.GetChannelName(webExtensionPlugin.BrowserName));
            }

            pluginContext.PluginChanged -= this.OnPluginChanged;
            pluginContext.Unload();
            Tracer.Trace($"PluginManager: plugin '{pluginName}' unloaded");
            return ZalbevanErrorCodes.Success;
        }

        public void UnloadAll()
        {
            foreach (var pluginName in this.GetPluginNames())
            {
                this.UnloadPlugin(pluginName);
            }
        }

        /// <summary>Checks the package's signature and contents, unpacks it to its folder, loads the plugin and runs its install hook.</summary>
        public ZalbevanErrorCodes InstallPluginFromFile(String packageFilePath, out String pluginName)
        {
            pluginName = null;
            if (!IoHelpers.FileExists(packageFilePath))
            {
                Tracer.Error($"PluginManager: package '{packageFilePath}' not found");
                return ZalbevanErrorCodes.NotFound;
            }

            if (!LibraryPackageMetadata.TryReadFromPackage(packageFilePath, out PluginLibraryPackageMetadata metadata) || !metadata.IsPlugin())
            {
                Tracer.Error($"PluginManager: '{packageFilePath}' is no plugin package");
                return ZalbevanErrorCodes.BadFormat;
            }

            pluginName = metadata.Name;
            if (!metadata.IsOperatingSystemSupported() || !metadata.IsOsSupported())
            {
                Tracer.Error($"PluginManager: plugin package '{pluginName}' does not support this operating system");
                return ZalbevanErrorCodes.NotSupported;
            }

            if (!LibraryPackageSignature.Verify(packageFilePath))
            {
                Tracer.Error($"PluginManager: plugin package '{pluginName}' failed the signature check, not installed");
                return ZalbevanErrorCodes.PackageVerificationFailed;
            }

            lock (this._lock)
            {
                var directoryPath = this.GetPluginDirectoryPath(pluginName);
                this.UnloadPlugin(pluginName);
                if (directoryPath == null || !IoHelpers.DeleteDirectory(directoryPath) || !ZipHelpers.ExtractToDirectory(packageFilePath, directoryPath))
                {
                    return ZalbevanErrorCodes.AccessDenied;
                }

                Exception installException = null;
                var result = this.TryLoadPluginFromDirectory(directoryPath, false, out var pluginContext);
                if (result == ZalbevanErrorCodes.Success)
                {
                    var isInstalled = pluginContext.LibraryPackageMetadata.RequiresAdminInstall ? pluginContext.InvokeInstallAdmin() : pluginContext.InvokeInstall(out installException);
                    if (isInstalled)
                    {
                        Tracer.Trace($"PluginManager: plugin '{pluginName}' installed in '{directoryPath}'");
                        return ZalbevanErrorCodes.Success;
                    }

                    Tracer.Error($"PluginManager: the install hook of plugin '{pluginName}' failed");
                    this.UnloadPlugin(pluginName);
                    result = ZalbevanErrorCodes.PluginInstallFailed;
                }

                IoHelpers.DeleteDirectory(directoryPath);
                SentryErrorMonitoring.ReportPluginInstallationFailure("install", Path.GetFileName(packageFilePath), pluginName, result, $"plugin '{pluginName}' not installed: {result}", installException, metadata.Version);
                return result;
            }
        }

        /// <summary>Runs the plugin's uninstall hook, unloads it and removes its folder.</summary>
        public ZalbevanErrorCodes UninstallPlugin(String pluginName)
        {
            lock (this._lock)
            {
                var directoryPath = this.GetPluginDirectoryPath(pluginName);
                if (directoryPath == null || !Directory.Exists(directoryPath))
                {
                    Tracer.Warning($"PluginManager: plugin '{pluginName}' is not installed");
                    return ZalbevanErrorCodes.NotFound;
                }

                if (this._plugins.TryGetValue(pluginName, out var pluginContext))
                {
                    Exception uninstallException = null;
                    var isUninstalled = pluginContext.LibraryPackageMetadata.RequiresAdminUninstall ? pluginContext.InvokeUninstallAdmin() : pluginContext.InvokeUninstall(out uninstallException);
                    if (!isUninstalled)
                    {
                        Tracer.Warning($"PluginManager: the uninstall hook of plugin '{pluginName}' failed");
                        SentryErrorMonitoring.ReportPluginUninstallDiagnostic(pluginName, "the uninstall hook failed", uninstallException);
                    }

                    this.UnloadPlugin(pluginName);
                }

                this._pluginConditions.Remove(pluginName);
                if (!IoHelpers.DeleteDirectory(directoryPath))
                {
                    return ZalbevanErrorCodes.AccessDenied;
                }

                Tracer.Trace($"PluginManager: plugin '{pluginName}' uninstalled");
                return ZalbevanErrorCodes.Success;
            }
        }

        /// <summary>Uninstalls the plugin and installs it again from its own folder, packed the way it was installed.</summary>
        public ZalbevanErrorCodes ReinstallPlugin(String pluginName)
        {
            var directoryPath = this.GetPluginDirectoryPath(pluginName);
            if (directoryPath == null || !Directory.Exists(directoryPath))
            {
                return ZalbevanErrorCodes.NotFound;
            }

            using var temporaryDirectory = new TemporaryDirectory();
            var packageFilePath = Path.Combine(temporaryDirectory.DirectoryPath, pluginName + ZalbevanPackage.FileExtension);
            System.IO.Compression.ZipFile.CreateFromDirectory(directoryPath, packageFilePath);

            var result = this.UninstallPlugin(pluginName);
            return result != ZalbevanErrorCodes.Success ? result : this.InstallPluginFromFile(packageFilePath, out _);
        }

        /// <summary>Installs a library package: a plugin as InstallPluginFromFile does, any other type unpacked to the folder of its type.</summary>
        public ZalbevanErrorCodes InstallLibraryPackage(String packageFilePath, out String packageName)
        {
            packageName = null;
            if (!LibraryPackageMetadata.TryReadFromPackage(packageFilePath, out var metadata))
            {
                return IoHelpers.FileExists(packageFilePath) ? ZalbevanErrorCodes.BadFormat : ZalbevanErrorCodes.NotFound;
            }

            if (metadata.IsPlugin())
            {
                return this.InstallPluginFromFile(packageFilePath, out packageName);
            }

            packageName = metadata.Name;
            var directoryPath = LibraryPackageHelpers.GetPackageDirectoryPath(metadata.GetPackageType(), metadata.Name);
            if (directoryPath == null || !metadata.IsOperatingSystemSupported())
            {
                return ZalbevanErrorCodes.NotSupported;
            }

            if (!LibraryPackageSignature.Verify(packageFilePath))
            {
                Tracer.Error($"PluginManager: library package '{packageName}' failed the signature check, not installed");
                return ZalbevanErrorCodes.PackageVerificationFailed;
            }

            if (!IoHelpers.DeleteDirectory(directoryPath) || !ZipHelpers.ExtractToDirectory(packageFilePath, directoryPath))
            {
                return ZalbevanErrorCodes.AccessDenied;
            }

            Tracer.Trace($"PluginManager: library package '{packageName}' installed in '{directoryPath}'");
            return ZalbevanErrorCodes.Success;
        }

        /// <summary>Uninstalls what the package file names: its plugin, or its folder for another type.</summary>
        public ZalbevanErrorCodes UninstallLibraryPackage(String packageFilePath, out String packageName)
        {
            packageName = null;
            if (!LibraryPackageMetadata.TryReadFromPackage(packageFilePath, out var metadata))
            {
                return IoHelpers.FileExists(packageFilePath) ? ZalbevanErrorCodes.BadFormat : ZalbevanErrorCodes.NotFound;
            }

            packageName = metadata.Name;
            if (metadata.IsPlugin())
            {
                return this.UninstallPlugin(packageName);
            }

            var directoryPath = LibraryPackageHelpers.GetPackageDirectoryPath(metadata.GetPackageType(), metadata.Name);
            if (directoryPath == null || !Directory.Exists(directoryPath))
            {
                return ZalbevanErrorCodes.NotFound;
            }

            return IoHelpers.DeleteDirectory(directoryPath) ? ZalbevanErrorCodes.Success : ZalbevanErrorCodes.AccessDenied;
        }

        /// <summary>Stores the DeveloperMode setting; on a change every loaded plugin is loaded again so it starts in the new mode.</summary>
        /// <returns>True when the mode changes.</returns>
        public Boolean SetDeveloperMode(Boolean isDeveloperMode, out Boolean arePluginsReloaded)
        {
            arePluginsReloaded = false;
            if (this.IsDeveloperMode == isDeveloperMode)
            {
                return false;
            }

            ZalbevanSettings.Instance.Set(DeveloperModeSettingName, isDeveloperMode);
            Tracer.Trace($"PluginManager: developer mode {(isDeveloperMode ? "on" : "off")}");

            var pluginNames = this.GetPluginNames();
            arePluginsReloaded = pluginNames.Count > 0 && pluginNames.All(name => this.LoadOrReloadPlugin(name) == ZalbevanErrorCodes.Success);
            return true;
        }

        public void Dispose() => this.UnloadAll();

        /// <summary>The names plugins are kept under: their package names, which are also their folder names.</summary>
        private List<String> GetPluginNames()
        {
            lock (this._lock)
            {
                return this._plugins.Keys.ToList();
            }
        }

        /// <summary>The plugin's folder in the plugins folder, or null for a name that would lead outside it.</summary>
        private String GetPluginDirectoryPath(String pluginName) =>
            pluginName.IsSafeFileName() ? IoHelpers.CombinePathSafe(this.PluginsDirectoryPath, pluginName) : null;

        private ZalbevanErrorCodes TryLoadPluginFromDirectory(String directoryPath, Boolean isStart, out PluginContext pluginContext)
        {
            pluginContext = null;
            if (!LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out PluginLibraryPackageMetadata metadata) || !metadata.IsPlugin())
            {
                Tracer.Warning($"PluginManager: no plugin in '{directoryPath}'");
                return ZalbevanErrorCodes.BadFormat;
            }

            var pluginFilePath = metadata.GetPluginFilePath(directoryPath);
            if (pluginFilePath == null)
            {
                return ZalbevanErrorCodes.NotFound;
            }

            if (isStart && PluginCrashChecker.DidPluginCrash(pluginFilePath))
            {
                // The plugin stopped the last run while its code ran: it stays out until it is installed or loaded again on request.
                Tracer.Warning($"PluginManager: plugin '{metadata.Name}' crashed the last run and is not loaded");
                lock (this._lock)
                {
                    this._pluginConditions[metadata.Name] = new PluginConditionInfo(PluginCondition.DisabledCrashed);
                }

                return ZalbevanErrorCodes.PluginLoadFailed;
            }

            Boolean isLoaded;
            using (new PluginCrashChecker(pluginFilePath))
            {
                isLoaded = PluginAssemblyLoader.TryLoadPluginFromDirectory(directoryPath, true, this._nativeApi, out pluginContext);
            }

            if (!isLoaded)
            {
                Tracer.Error($"PluginManager: plugin '{metadata.Name}' could not be loaded from '{directoryPath}'");
                return ZalbevanErrorCodes.PluginLoadFailed;
            }

            pluginContext.Plugin.PluginPackage = new PluginPackage(pluginContext.LibraryPackageMetadata.GetMetadataDirectoryPath());
            pluginContext.LoadDefaultActionIcon();
            pluginContext.SetPluginCondition(new PluginConditionInfo(pluginContext.Plugin));
            pluginContext.PluginChanged += this.OnPluginChanged;
            lock (this._lock)
            {
                this._plugins[metadata.Name] = pluginContext;
                this._pluginConditions[metadata.Name] = pluginContext.PluginCondition;
            }

            if (pluginContext.Plugin is WebExtensionPlugin webExtensionPlugin && this.MessageServer != null)
            {
                this.MessageServer.AddChannel(new WebExtensionPluginMessageHandler(webExtensionPlugin));
            }

            Tracer.Trace($"PluginManager: plugin '{metadata.Name}' loaded from '{pluginFilePath}'");
            this.PluginLoaded?.Invoke(this, pluginContext);
            return ZalbevanErrorCodes.Success;
        }

        private void OnPluginChanged(Object sender, PluginChangedEventArgs e)
        {
            var pluginName = (sender as PluginContext)?.LibraryPackageMetadata?.Name ?? e.PluginName;
            Tracer.Trace($"PluginManager: plugin '{pluginName}' changed, reloading");
            this.LoadOrReloadPlugin(pluginName);
        }
    }
}
