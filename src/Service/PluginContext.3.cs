/*
 * Holds a loaded plugin together with its load context, metadata and log, and for unloadable
 * plugins watches the plugin assembly file for writes. A write that moves the file's last-write
 * time forward raises PluginChanged so that listeners can react, and repeated notifications for
 * the same write are dropped. Unload stops the watcher, unloads a collectible context and drops
 * every reference the context held.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Runtime.Loader;

    public class PluginContext
    {
        private FileSystemWatcher _fileSystemWatcher;
        private readonly String _name;
        private Plugin _plugin;
        private PluginLibraryPackageMetadata _metadata;
        private AssemblyLoadContext _assemblyLoadContext;
        private readonly Boolean _isUnloadable;
        private PluginLogFile _log;
        /// <summary>
        /// Serialises watcher callbacks, which can arrive on different threads, so the timestamp
        /// check and its update stay atomic.
        /// </summary>
        private readonly Object _eventLock = new Object();
        /// <summary>
        /// Starts at MinValue, so the first observed write always passes the comparison.
        /// </summary>
        private DateTime _lastWriteTime = DateTime.MinValue;

        // Properties

        public String Name => _name;

        public Plugin Plugin { get => _plugin; private set => _plugin = value; }

        public PluginLibraryPackageMetadata LibraryPackageMetadata { get => _metadata; private set => _metadata = value; }

        internal AssemblyLoadContext AssemblyLoadContext { get => _assemblyLoadContext; private set => _assemblyLoadContext = value; }

        public Boolean IsUnloadable => _isUnloadable;

        public PluginLogFile Log { get => _log; private set => _log = value; }

        // Public events

        public event EventHandler<PluginChangedEventArgs> PluginChanged;

        public PluginContext(Plugin plugin, AssemblyLoadContext assemblyLoadContext, Boolean isUnloadable, PluginLibraryPackageMetadata libraryPackageMetadata)
        {
            plugin.CheckNullArgument(nameof(plugin));

            _name = plugin.Name;

            Plugin = plugin;
            AssemblyLoadContext = assemblyLoadContext;
            _isUnloadable = isUnloadable;
            LibraryPackageMetadata = libraryPackageMetadata;
            Log = plugin.Log;

            // Only collectible plugins are watched, since the Default context cannot be unloaded
            // and reloaded.
            if (IsUnloadable == false || assemblyLoadContext == null)
            {
                return;
            }

            if (File.Exists(plugin.AssemblyFilePath) == false)
            {
                return;
            }

            // Track changes to the plugin files

            _fileSystemWatcher = new FileSystemWatcher(Path.GetDirectoryName(plugin.AssemblyFilePath), Path.GetFileName(plugin.AssemblyFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite
            };

            // Only LastWrite changes to this one assembly file name are reported; edits to other
            // files in the folder raise nothing.
            _fileSystemWatcher.Changed += OnPluginFileChanged;

            _fileSystemWatcher.Error += OnPluginFileError;
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void Unload()
        {
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
                _fileSystemWatcher.Changed -= OnPluginFileChanged;
                _fileSystemWatcher.Error -= OnPluginFileError;
                _fileSystemWatcher.Dispose();
                _fileSystemWatcher = null;
            }

            // Unload on the Default context throws, hence the check; a collectible context is only
            // freed once the references cleared below are gone.
            if (IsUnloadable == true)
                AssemblyLoadContext?.Unload();

            Plugin = null;
            LibraryPackageMetadata = null;
            AssemblyLoadContext = null;
            Log = null;
        }

        private void OnPluginFileChanged(Object sender, FileSystemEventArgs eventArgs)
        {
            lock (_eventLock)
            {
                var lastWriteTime = File.GetLastWriteTime(eventArgs.FullPath);

                Tracer.Trace($"{eventArgs.ChangeType} - {eventArgs.Name} - {eventArgs.FullPath} - last write: {lastWriteTime}");

                // One save often raises several Changed events with the same timestamp; if two
                // events both read time T, the first passes and stores T, and the second sees an
                // equal time and returns.
                if (_lastWriteTime >= lastWriteTime)
                {
                    return;
                }

                _lastWriteTime = lastWriteTime;

                Tracer.Trace("Plugin file changed, notifying listeners");

                // Copied to a local, so a handler removed between the null check and the call
                // cannot cause a null reference.
                var onPluginChangedEvent = PluginChanged;

                if (onPluginChangedEvent == null)
                {
                    return;
                }

                Helpers.BeginInvoke(onPluginChangedEvent, this, new PluginChangedEventArgs(Name));
            }
        }

        /// <summary>
        /// Watcher errors are only logged, and the watcher is not restarted.
        /// </summary>
        private void OnPluginFileError(Object sender, ErrorEventArgs eventArgs) => Tracer.Error(eventArgs.GetException(), "Error watching file from plugin: " + Name + ".");
    }
}
