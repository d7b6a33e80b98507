/*
 * Tracks one loaded plugin together with the AssemblyLoadContext it was given, its package
 * metadata and its log. For unloadable plugins whose assembly file exists, it also watches that
 * file and raises PluginChanged when the file's last write time moves forward, dropping repeated
 * notifications for the same write. Unload stops the watcher before asking the load context to
 * unload, then drops the references held here. LoadDefaultActionIcon caches the default action
 * icon as text, and GetDefaultActionIcon parses it again on each call.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Runtime.Loader;

    public class PluginContext
    {
        private FileSystemWatcher _pluginFileWatcher;
        private String _defaultActionIcon;
        /// <summary>
        /// Name and load time are copied at construction and stay readable after Unload nulls the
        /// plugin and the other references.
        /// </summary>
        private readonly String _name;
        private readonly DateTime _loaded;
        private Plugin _plugin;
        private PluginLibraryPackageMetadata _libraryPackageMetadata;
        private AssemblyLoadContext _assemblyLoadContext;
        private readonly Boolean _isUnloadable;
        private PluginLogFile _log;
        private PluginConditionInfo _pluginCondition;
        private readonly Object _lockObject = new Object();
        private DateTime _lastChangedEvent = DateTime.MinValue;

        public String Name => this._name;
        public DateTime Loaded => this._loaded;

        public Plugin Plugin { get => this._plugin; private set => this._plugin = value; }

        public PluginLibraryPackageMetadata LibraryPackageMetadata { get => this._libraryPackageMetadata; private set => this._libraryPackageMetadata = value; }

        internal AssemblyLoadContext AssemblyLoadContext { get => this._assemblyLoadContext; private set => this._assemblyLoadContext = value; }

        public Boolean IsUnloadable => this._isUnloadable;

        public PluginLogFile Log { get => this._log; private set => this._log = value; }

        public event EventHandler<PluginChangedEventArgs> PluginChanged;

        public PluginConditionInfo PluginCondition { get => this._pluginCondition; private set => this._pluginCondition = value; }

        public PluginContext(Plugin plugin, AssemblyLoadContext assemblyLoadContext, Boolean isUnloadable, PluginLibraryPackageMetadata libraryPackageMetadata)
        {
            plugin.CheckNullArgument(nameof(plugin));

            this._name = plugin.Name;
            this._loaded = DateTime.Now;

            this.Plugin = plugin;
            this.AssemblyLoadContext = assemblyLoadContext;
            this._isUnloadable = isUnloadable;
            this.LibraryPackageMetadata = libraryPackageMetadata;
            this.Log = plugin.Log;

            // Without an unloadable context or an existing assembly file, no watcher is created,
            // and Unload then has nothing to stop.
            if (!this.IsUnloadable || assemblyLoadContext == null || !File.Exists(plugin.AssemblyFilePath))
            {
                return;
            }

            // Watches the assembly's directory filtered to the assembly's file name and only for
            // last-write changes, so only writes to that one file raise Changed.
            this._pluginFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(plugin.AssemblyFilePath), Path.GetFileName(plugin.AssemblyFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite,
            };

            this._pluginFileWatcher.Changed += this.OnPluginFileChanged;
            this._pluginFileWatcher.Error += this.OnPluginFileError;
            this._pluginFileWatcher.EnableRaisingEvents = true;
        }

        public void Unload()
        {
            // Unhook file watcher events and stop observing the plugin file
            if (this._pluginFileWatcher != null)
            {
                // Raising is switched off first so the watcher stops issuing notifications before
                // its handlers are detached and it is disposed.
                this._pluginFileWatcher.EnableRaisingEvents = false;
                this._pluginFileWatcher.Changed -= this.OnPluginFileChanged;
                this._pluginFileWatcher.Error -= this.OnPluginFileError;
                this._pluginFileWatcher.Dispose();
                this._pluginFileWatcher = null;
            }

            if (this.IsUnloadable)
            {
                // Request unload of the AssemblyLoadContext, which allows the GC to clean up the plugin assembly and unload the library from memory.
                this.AssemblyLoadContext?.Unload();
            }

            // A collectible load context is freed only once nothing references it or objects from
            // its assemblies, so these references are dropped. Afterwards, members that
            // dereference Plugin, such as LoadDefaultActionIcon, throw NullReferenceException.
            this.Plugin = null;
            this.LibraryPackageMetadata = null;
            this.AssemblyLoadContext = null;
            this.Log = null;
        }

        public void LoadDefaultActionIcon()
        {
            // Cleared first so a missing, unreadable or invalid icon file also removes an icon
            // cached by an earlier call.
            this._defaultActionIcon = null;

            var packageMetadataDirectoryPath = this.Plugin.PluginPackage.PluginMetadataDirectoryPath;
            if (String.IsNullOrEmpty(packageMetadataDirectoryPath))
            {
                return;
            }

            var filePath = Path.Combine(packageMetadataDirectoryPath, Constants.DefaultActionIconFileName);
            if (!IoHelpers.FileExists(filePath) ||
                !IoHelpers.TryReadTextFile(filePath, out var defaultActionIconString) ||
                !ActionIcon.TryParse(defaultActionIconString, out var _))
            {
                return;
            }

            this._defaultActionIcon = defaultActionIconString;
        }

        public ActionIcon GetDefaultActionIcon()
        {
            // Returns null when no icon text was cached; otherwise the cached text is parsed anew
            // on every call.
            if (String.IsNullOrEmpty(this._defaultActionIcon) ||
                !ActionIcon.TryParse(this._defaultActionIcon, out var defaultActionIcon))
            {
                return null;
            }
            return defaultActionIcon;
        }

        public void SetPluginCondition(PluginConditionInfo pluginCondition)
        {
            this.PluginCondition = pluginCondition;
        }

        private void OnPluginFileChanged(Object sender, FileSystemEventArgs e)
        {
            // FileSystemWatcher raises events on thread-pool threads, so the lock keeps concurrent
            // notifications from racing on _lastChangedEvent.
            lock (this._lockObject)
            {
                // Plugin file changed will notify this many times for unknown reasons
                // so check the last changed event and ignore the ones while trace still happening.
                var lastWriteTime = File.GetLastWriteTime(e.FullPath);
                Tracer.Trace($"Plugin file changed: {e.ChangeType}, {e.Name}, {e.FullPath}; last write time: {lastWriteTime}");

                // Check that the plugin has changed since last notification.
                if (this._lastChangedEvent >= lastWriteTime)
                {
                    return;
                }

                Tracer.Trace($"Trigger plugin content update");
                // Example: one save raises three Changed events that all read last write time T.
                // The first stores T and notifies, and the other two find T >= T and return early;
                // a later save at T+1 passes again. The MinValue start lets the first write
                // through.
                this._lastChangedEvent = lastWriteTime;

                // Notify plugin file has changed.
                var handler = this.PluginChanged;
                // The handler is copied to a local so a subscriber removed on another thread after
                // the check cannot cause a NullReferenceException.
                if (handler == null)
                {
                    return;
                }

                var eventArgs = new PluginChangedEventArgs(this.Plugin);
                Helpers.BeginInvoke(handler, this, eventArgs);
            }
        }

        private void OnPluginFileError(Object sender, ErrorEventArgs e)
        {
            Tracer.Error(e.GetException(), $"Failed to watch the changes of the plugin file for {this.Name}");
        }
    }
}
