/*
 * Holds one loaded plugin together with the AssemblyLoadContext it came from, its package metadata
 * and its log, and watches the plugin's assembly file so that a rewrite raises PluginChanged. The
 * constructor starts the watcher only for unloadable contexts whose assembly file exists. Unload
 * stops the watcher first, then unloads the context and drops every reference. The default action
 * icon text is read once by LoadDefaultActionIcon and then parsed on demand by
 * GetDefaultActionIcon, which returns null until a valid file has been loaded.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.Loader;

    using global::Zalbevan.Service.ActionEditor.Model;

    public class PluginContext
    {
        private FileSystemWatcher _fileSystemWatcher;
        private string _defaultActionIconYamlString;
        private readonly string _name;
        private readonly DateTime _loaded;
        private Plugin _plugin;
        private PluginLibraryPackageMetadata _packageMetadata;
        private AssemblyLoadContext _assemblyLoadContext;
        private readonly bool _isUnloadable;
        private PluginLogFile _log;
        private EventHandler<PluginChangedEventArgs> _pluginChanged;
        private PluginConditionInfo _pluginCondition;
        /// <summary>
        /// Serializes OnPluginFileChanged calls, which the watcher can raise on different threads,
        /// so that reading and updating _lastWriteTime happen as one step.
        /// </summary>
        private readonly object _watcherLock = new Object();
        /// <summary>
        /// Newest write time already reported; starting at DateTime.MinValue means the first change
        /// with any real timestamp is passed on.
        /// </summary>
        private DateTime _lastWriteTime = DateTime.MinValue;

        public string Name => this._name;
        public DateTime Loaded => this._loaded;
        public Plugin Plugin { get => this._plugin; private set => this._plugin = value; }
        public PluginLibraryPackageMetadata LibraryPackageMetadata { get => this._packageMetadata; private set => this._packageMetadata = value; }
        internal AssemblyLoadContext AssemblyLoadContext { get => this._assemblyLoadContext; private set => this._assemblyLoadContext = value; }
        public bool IsUnloadable => this._isUnloadable;
        public PluginLogFile Log { get => this._log; private set => this._log = value; }
        public event EventHandler<PluginChangedEventArgs> PluginChanged { add => this._pluginChanged += value; remove => this._pluginChanged -= value; }
        public PluginConditionInfo PluginCondition { get => this._pluginCondition; private set => this._pluginCondition = value; }

        /// <summary>
        /// Throws through CheckNullArgument when plugin is null; the other arguments may be null.
        /// Name, load time and unloadability are fixed here for the life of the object.
        /// </summary>
        public PluginContext(Plugin plugin, AssemblyLoadContext assemblyLoadContext, bool isUnloadable, PluginLibraryPackageMetadata libraryPackageMetadata)
        {
            plugin.CheckNullArgument(nameof(plugin));

            this._name = plugin.Name;
            this._loaded = DateTime.Now;
            this._isUnloadable = isUnloadable;
            this.AssemblyLoadContext = assemblyLoadContext;
            this.LibraryPackageMetadata = libraryPackageMetadata;
            this.Log = plugin.Log;
            this.Plugin = plugin;

            // Only an unloadable context can be replaced after a rewrite, and FileSystemWatcher
            // needs an existing directory, so the watcher is created only when all three
            // conditions hold.
            if (this.IsUnloadable && assemblyLoadContext != null && File.Exists(plugin.AssemblyFilePath))
            {
                // The filter is the assembly's file name itself, so only writes to that one file
                // are reported, not other files in its directory.
                this._fileSystemWatcher = new FileSystemWatcher(Path.GetDirectoryName(plugin.AssemblyFilePath), Path.GetFileName(plugin.AssemblyFilePath))
                {
                    NotifyFilter = NotifyFilters.LastWrite
                };
                this._fileSystemWatcher.Changed += new FileSystemEventHandler(this.OnPluginFileChanged);
                this._fileSystemWatcher.Error += new ErrorEventHandler(this.OnPluginFileError);
                // Raising is switched on only after both handlers are attached, so no event
                // arrives before a handler exists.
                this._fileSystemWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Can be called more than once, because the watcher is null after the first call and
        /// AssemblyLoadContext is null-checked.
        /// </summary>
        public void Unload()
        {
            // The watcher is stopped before the context is unloaded, so no change event is raised
            // for a plugin whose assembly is being unloaded.
            if (this._fileSystemWatcher != null)
            {
                this._fileSystemWatcher.EnableRaisingEvents = false;
                this._fileSystemWatcher.Changed -= new FileSystemEventHandler(this.OnPluginFileChanged);
                this._fileSystemWatcher.Error -= new ErrorEventHandler(this.OnPluginFileError);
                this._fileSystemWatcher.Dispose();
                this._fileSystemWatcher = null;
            }
            if (this.IsUnloadable)
            {
                // AssemblyLoadContext.Unload is valid only on a collectible context, hence the
                // IsUnloadable guard; the unload completes only once nothing references types from
                // that context.
                this.AssemblyLoadContext?.Unload();
            }
            // Clearing these references lets the unloaded context be collected; afterwards Plugin
            // is null, so LoadDefaultActionIcon must not be called.
            this.Plugin = null;
            this.AssemblyLoadContext = null;
            this.Log = null;
            this.LibraryPackageMetadata = null;
        }

        /// <summary>
        /// Must run while Plugin is set. The cache is cleared first, so a missing directory, a
        /// missing file, an unreadable file or text that ActionIcon.TryParse rejects all leave no
        /// default icon rather than a stale one.
        /// </summary>
        public void LoadDefaultActionIcon()
        {
            this._defaultActionIconYamlString = null;

            var iconsDefaultYamlFilePath = this.Plugin.PluginPackage.PluginMetadataDirectoryPath;

            if (string.IsNullOrEmpty(iconsDefaultYamlFilePath))
            {
                return;
            }

            iconsDefaultYamlFilePath = Path.Combine(
                iconsDefaultYamlFilePath,
                ActionEditorConstants.DefaultActionIconsFileName);

            // The && chain stops at the first failure, and the text is kept only after it has
            // parsed once, so GetDefaultActionIcon only ever sees content that parsed.
            this._defaultActionIconYamlString =
                IoHelpers.FileExists(iconsDefaultYamlFilePath) &&
                IoHelpers.TryReadTextFile(iconsDefaultYamlFilePath, out var fileContent) &&
                ActionIcon.TryParse(fileContent, out _) ?
                    fileContent :
                    null;
        }

        /// <summary>
        /// Parses the cached text again on every call instead of keeping an ActionIcon; returns
        /// null if LoadDefaultActionIcon has not run or found nothing usable.
        /// </summary>
        public ActionIcon GetDefaultActionIcon()
        {
            if (string.IsNullOrEmpty(this._defaultActionIconYamlString))
            {
                return null;
            }

            return ActionIcon.TryParse(this._defaultActionIconYamlString, out var actionIcon) ? actionIcon : null;
        }

        public void SetPluginCondition(PluginConditionInfo pluginCondition) => this.PluginCondition = pluginCondition;

        /// <summary>
        /// FileSystemWatcher commonly reports several Changed events for one save. Comparing the
        /// file's last write time with the last one reported drops events that carry no newer
        /// timestamp, so listeners hear about each write once.
        /// </summary>
        private void OnPluginFileChanged(Object sender, FileSystemEventArgs e)
        {
            lock (this._watcherLock)
            {
                var lastWriteTime = File.GetLastWriteTime(e.FullPath);
                Tracer.Trace($"File change: {e.ChangeType}, {e.Name}, {e.FullPath}, Timestamp: {lastWriteTime}");
                // Example: two events both read timestamp T. The first stores T and notifies. The
                // second finds _lastWriteTime equal to T and returns.
                if (this._lastWriteTime >= lastWriteTime)
                {
                    return;
                }
                this._lastWriteTime = lastWriteTime;

                Tracer.Trace("-------------------------------------------------------------------");
                // Copying the delegate to a local means a subscriber removed between the null
                // check and the call cannot cause a null dereference.
                var handler = this._pluginChanged;
                if (handler != null)
                {
                    // Listeners receive this context as sender and the current Plugin inside the
                    // event args.
                    Helpers.BeginInvoke(handler, this, new PluginChangedEventArgs(this.Plugin));
                }
            }
        }

        /// <summary>
        /// Watcher failures are only traced with the plugin name; this handler does not restart the
        /// watcher.
        /// </summary>
        private void OnPluginFileError(Object sender, ErrorEventArgs e) =>
            Tracer.Error(e.GetException(), "Exception in OnPluginFileError for PluginContext \"" + this.Name + "\"");
    }
}
