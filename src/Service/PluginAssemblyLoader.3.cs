/*
 * Loads an add-on assembly from a package directory or a single file, finds its Zalbevan.Plugin
 * and Zalbevan.ClientApplication classes, runs the plugin's internal load and wraps the result in
 * a PluginContext. Each public static call builds a fresh loader instance, so the fields hold
 * state for that one load only. While a file is being loaded, an AppDomain AssemblyResolve handler
 * is attached. It resolves missing dependencies into the same load context as the plugin, looking
 * first at the host's references, then at a DLL beside the host, then in the plugin's folder. A
 * finally block detaches the handler and clears the context field whatever the outcome.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Loader;

    public class PluginAssemblyLoader
    {
        /// <summary>
        /// Handed to the plugin's internal load in TryLoadPluginFromClasses.
        /// </summary>
        private readonly INativeApi _nativeApi;
        /// <summary>
        /// Holds the plugin file path, not a directory; OnAssemblyResolve takes its directory part
        /// as the last folder it probes for dependencies.
        /// </summary>
        private string _pluginDirectoryPath;
        /// <summary>
        /// Set only while TryLoadPluginFromFile runs; TryLoadAssemblyFromFile and OnAssemblyResolve
        /// both load into it, so they must not be used after the finally block resets it to null.
        /// </summary>
        private AssemblyLoadContext _assemblyLoadContext;
        /// <summary>
        /// Chooses between a collectible DynamicAssemblyLoadContext and the Default context, and
        /// decides which load call TryLoadAssemblyFromFile makes.
        /// </summary>
        private Boolean _isUnloadable;

        /// <summary>
        /// Each call uses its own loader instance, so concurrent loads do not share resolve state;
        /// on false, pluginContext stays null.
        /// </summary>
        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext)
        {
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromDirectory called with pluginDirectoryPath: {pluginDirectoryPath}");

            pluginContext = null;

            if (new PluginAssemblyLoader(nativeApi).TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, out pluginContext) != true)
            {
                return false;
            }

            // pluginContext is not null here, because the instance method only assigns it on its
            // success path just before returning true.
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromDirectory returned success for {pluginContext.Name} located at {pluginDirectoryPath}");

            return true;
        }

        /// <summary>
        /// Entry point for callers that already hold the package metadata, which is passed
        /// unchanged into the PluginContext.
        /// </summary>
        public static Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, INativeApi nativeApi, out PluginContext pluginContext)
        {
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile called with pluginFilePath: {pluginFilePath}");

            pluginContext = null;

            if (new PluginAssemblyLoader(nativeApi).TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, out pluginContext) != true)
            {
                return false;
            }

            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile returned success for {pluginContext.Name} located at {pluginFilePath}");

            return true;
        }

        private PluginAssemblyLoader(INativeApi nativeApi) => _nativeApi = nativeApi;

        private Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, out PluginContext pluginContext)
        {
            pluginContext = null;

            try
            {
                Tracer.Trace($"TryLoadPluginFromDirectory called with isUnloadable: {isUnloadable}, pluginDirectoryPath: {pluginDirectoryPath}");

                // The metadata decides which file in the directory is the plugin assembly; without
                // readable metadata nothing is loaded.
                if (LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginDirectoryPath, out var libraryPackageMetadata))
                {
                    var pluginFilePath = libraryPackageMetadata.GetPluginFilePath(pluginDirectoryPath);
                    return TryLoadPluginFromFile(pluginFilePath, isUnloadable, libraryPackageMetadata, out pluginContext);
                }

                Tracer.Error("Found no valid library package metadata file in directory");

                return false;
            }
            catch (Exception exception)
            {
                // Any exception, including one from reading metadata, is logged and turned into
                // false, so callers only ever see the Boolean.
                Tracer.Error(exception, $"Failed to create plugin context from directory: {pluginDirectoryPath}");

                return false;
            }
        }

        private Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, out PluginContext pluginContext)
        {
            pluginContext = null;
            // Attached before any load, so dependencies needed while loading, enumerating types or
            // constructing classes go through OnAssemblyResolve; the finally block detaches it on
            // every path, including the early returns.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            _pluginDirectoryPath = pluginFilePath;
            _isUnloadable = isUnloadable;

            try
            {
                Tracer.Trace($"TryLoadPluginFromFile called with isUnloadable: {_isUnloadable}, pluginFilePath: {pluginFilePath}");

                if (File.Exists(pluginFilePath) == false)
                {
                    Tracer.Error("Plugin file doesn't exist.");
                    return false;
                }

                // An unloadable plugin gets its own collectible context; otherwise it lands in the
                // Default context and stays loaded for the life of the process.
                _assemblyLoadContext = _isUnloadable ? new DynamicAssemblyLoadContext(pluginFilePath, _isUnloadable) : AssemblyLoadContext.Default;

                if (TryLoadAssemblyFromFile(pluginFilePath, out var pluginAssembly) == false)
                    return false;

                Tracer.Trace($"Loaded assembly: {pluginAssembly.FullName}");

                // Enumerating types forces their dependencies to load, so a missing or mismatched
                // reference shows up here, and a failure at this step rejects the plugin.
                if (Helpers.TryExecuteFunc(pluginAssembly.GetTypes, out var pluginAssemblyTypes) == false)
                {
                    Tracer.Error("Failed to get plugin types");
                    return false;
                }

                Tracer.Trace($"{pluginAssemblyTypes.Length} types contained in plugin");

                // Both classes are required: a plugin that lacks either name, or declares it more
                // than once, is rejected before its internal load runs.
                if (TryCreateClassInstance<Plugin>(pluginAssembly, "Zalbevan.Plugin", out var plugin) == false)
                    return false;

                if (TryCreateClassInstance<ClientApplication>(pluginAssembly, "Zalbevan.ClientApplication", out var clientApplication) == false)
                    return false;

                // A failed internal load rejects the add-on, so no context is built.
                if (TryLoadPluginFromClasses(pluginFilePath, plugin, clientApplication) == false)
                    return false;

                // The context takes its own reference to the load context, so clearing the field
                // in the finally block does not lose it.
                pluginContext = new PluginContext(plugin, _assemblyLoadContext, _isUnloadable, metadata);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to create plugin context from file: {pluginFilePath}");

                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                // The PluginContext now owns the load context; clearing it here leaves the loader
                // holding no reference.
                _assemblyLoadContext = null;
            }

            return true;
        }

        /// <summary>
        /// Loads through the context chosen in TryLoadPluginFromFile; the cast holds because an
        /// unloadable load always creates a DynamicAssemblyLoadContext. Errors are logged and
        /// returned as false with a null assembly, which lets OnAssemblyResolve go on to its next
        /// probe.
        /// </summary>
        private Boolean TryLoadAssemblyFromFile(String assemblyFilePath, out Assembly assembly)
        {
            try
            {
                Tracer.Trace($"TryLoadAssemblyFromFile called with isUnloadable: {_isUnloadable}, assemblyFilePath: {assemblyFilePath}");

                assembly = _isUnloadable
                    ? ((DynamicAssemblyLoadContext)_assemblyLoadContext).LoadAssembly(assemblyFilePath)
                    : _assemblyLoadContext.LoadFromAssemblyPath(assemblyFilePath);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to load assembly from file: {assemblyFilePath}");

                assembly = null;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returning null tells the runtime that the name could not be resolved; any exception is
        /// swallowed and gives the same result.
        /// </summary>
        private Assembly OnAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            try
            {
                var requestingAssemblyName = args.RequestingAssembly?.GetName();

                Tracer.Error($"requestingAssemblyName: {requestingAssemblyName?.Name}, {requestingAssemblyName?.Version}, args.Name: {args.Name}");

                var requestName = args.Name.SplitByFirst(',')[0];

                var caller = Assembly.GetExecutingAssembly();

                var referencedAssemblies = caller.GetReferencedAssemblies();

                // Only the host's direct references are matched, by simple name and
                // case-insensitively; the version in the request is ignored, and the referenced
                // assembly name is the one loaded.
                for (var index = 0; index < referencedAssemblies.Length; index++)
                {
                    var assemblyName = referencedAssemblies[index];

                    if (assemblyName.Name.EqualsNoCase(requestName) == false)
                    {
                        continue;
                    }

                    Tracer.Trace("Found equal assembly: " + assemblyName.FullName);

                    // Loaded by name through the plugin's own load context.
                    var assembly = _assemblyLoadContext.LoadFromAssemblyName(assemblyName);

                    Tracer.Trace("Found equal assembly: " + assembly.GetFilePathName());

                    return assembly;
                }

                // Second probe: a DLL named after the request, combined with the value that
                // GetFilePath returns for the host assembly. A miss here is logged by
                // TryLoadAssemblyFromFile before the plugin folder is tried.
                var assemblyFilePath = Path.Combine(caller.GetFilePath(), $"{requestName}.dll");

                if (TryLoadAssemblyFromFile(assemblyFilePath, out var loadedAssembly))
                {
                    return loadedAssembly;
                }

                // No assembly found in main dir. Check plugin dir.

                var assemblyPath = Path.GetDirectoryName(this._pluginDirectoryPath);
                // Last probe: the folder holding the plugin file, so a plugin at
                // plugins/Foo/Foo.dll that needs Bar looks for plugins/Foo/Bar.dll.
                assemblyFilePath = Path.Combine(assemblyPath, $"{requestName}.dll");

                if (TryLoadAssemblyFromFile(assemblyFilePath, out loadedAssembly))
                {
                    return loadedAssembly;
                }

                Tracer.Error($"Could not find assembly: {args.Name}");
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to resolve assembly: {args.Name}");
            }

            return null;
        }

        /// <summary>
        /// Runs the plugin's own load with the client application and native API; Path is set only
        /// after that load succeeds, so a rejected plugin never gets one.
        /// </summary>
        private Boolean TryLoadPluginFromClasses(String pluginFilePath, Plugin plugin, ClientApplication clientApplication)
        {
            if (plugin.InvokeInternalLoad(clientApplication, _nativeApi) == false)
            {
                return false;
            }

            plugin.SetPropertyValue(nameof(plugin.Path), pluginFilePath);

            Tracer.Trace($"TryLoadPluginFromClasses succeeded for: {pluginFilePath}");

            return true;
        }

        /// <summary>
        /// Requires exactly one class with the given name. Activator.CreateInstance throws when
        /// there is no public parameterless constructor, and the as cast yields null when the class
        /// does not derive from T; both cases end in false with a null instance.
        /// </summary>
        private Boolean TryCreateClassInstance<T>(Assembly assembly, String className, out T instance) where T : class
        {
            instance = null;

            try
            {
                Tracer.Verbose($"Trying to create instance of {className}...");

                var pluginClasses = assembly.GetClasses(className);

                if (pluginClasses.Count != 1)
                {
                    Tracer.Error($"Found no, or more, than 1 instances of {className}");
                    return false;
                }

                instance = Activator.CreateInstance(pluginClasses[0]) as T;

                if (instance == null)
                {
                    Tracer.Error($"Failed to create instance of {className}");
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to create instance of {className}");

                return false;
            }
        }
    }
}
