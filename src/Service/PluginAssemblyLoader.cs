/*
 * Loads an extension assembly and creates its entry objects, either into the default load context
 * or into a new collectible PluginAssemblyLoadContext. The public static methods build a fresh
 * loader for each call, so the fields holding the file path, the unloadable flag and the load
 * context belong to one load only. A directory load reads package metadata to find the file and
 * then follows the file path. The file path loads the assembly, enumerates its types, creates
 * exactly one Zalbevan.Plugin and one Zalbevan.ClientApplication, runs the plugin's internal load
 * and wraps the result in a PluginContext. While a load runs, an AppDomain AssemblyResolve handler
 * resolves missing references through the same context.
 */
#nullable enable
#pragma warning disable 1591

namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Runtime.Loader;
    using System.Reflection;

    public class PluginAssemblyLoader
    {
        private readonly INativeApi _nativeApi;

        /// <summary>
        /// Set at the start of each file load; OnAssemblyResolve uses its directory as the last
        /// place to look for a missing dependency.
        /// </summary>
        private string _pluginFilePath;

        /// <summary>
        /// Chooses both the load context and how TryLoadAssemblyFromFile loads; true means
        /// _pluginAssemblyLoadContext is a PluginAssemblyLoadContext, which the cast there relies
        /// on.
        /// </summary>
        private bool _isUnloadable;

        /// <summary>
        /// Non-null only while TryLoadPluginFromFile runs; the finally block clears it once the
        /// PluginContext has taken it.
        /// </summary>
        private System.Runtime.Loader.AssemblyLoadContext _pluginAssemblyLoadContext;

        // - - Service ISTA - - - - - - - - - - - - - - -

        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext)
        {
            // Convenience overload that discards the load exception.
            return PluginAssemblyLoader.TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, nativeApi, out pluginContext, out var loadException);
        }
        
        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext, out Exception loadException)
        {
            // Both outs are cleared before any work, so they stay null on failure unless the
            // instance call fills in an exception.
            pluginContext = null;
            loadException = null;

            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromDirectory: Loading '{pluginDirectoryPath}' ...");

            // Each load gets its own loader, so per-load fields are never carried over from one
            // load to the next.
            var pluginLoader = new PluginAssemblyLoader(nativeApi);
            var isOperationSuccessful = pluginLoader.TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, out pluginContext, out loadException);
            if (!isOperationSuccessful)
            {
                return false;
            }
            
            // pluginContext is non-null here because the instance method only sets it after every
            // step has succeeded.
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromDirectory: Plugin '{pluginContext.Name}' loaded from '{pluginDirectoryPath}'");
            return true;
        }

        public static Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, INativeApi nativeApi, out PluginContext pluginContext)
        {
            return PluginAssemblyLoader.TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, nativeApi, out pluginContext, out var loadException);
        }

        public static Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, INativeApi nativeApi, out PluginContext pluginContext, out Exception loadException)
        {
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile: Loading '{pluginFilePath}' ...");

            var pluginLoader = new PluginAssemblyLoader(nativeApi);
            var isOperationSuccessful = pluginLoader.TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, out pluginContext, out loadException);
            if (!isOperationSuccessful)
            {
                // Keeps the null-on-failure result for callers whatever the instance call left
                // behind.
                pluginContext = null;
                return false;
            } 
            
            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile: Plugin '{pluginContext.Name}' loaded from '{pluginFilePath}'");
            return true;
        }

        // - - Runtime SHARED - - - - - - - - - - - - - -

        private PluginAssemblyLoader(INativeApi nativeApi)
        {
            _nativeApi = nativeApi;
        }

        private Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, out PluginContext pluginContext, out Exception loadException)
        {
            var isLoaded = false;
            pluginContext = null;
            loadException = null;

            try
            {
                Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromDirectory: Unloadable: {isUnloadable}, Directory: '{pluginDirectoryPath}'");

                // Without readable package metadata the loader cannot tell which file in the
                // directory is the plugin, so it stops without setting an exception.
                if (!LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginDirectoryPath, out var metadata))
                {
                    Tracer.Error("Failed to get plugin metadata");
                    return false;
                }

                // The metadata chooses the file and is also passed on, so it ends up in the
                // PluginContext.
                var pluginFilePath = metadata.GetPluginFilePath(pluginDirectoryPath);
                isLoaded = this.TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, out pluginContext, out loadException);
            }
            catch (Exception ex)
            {
                // Covers failures from reading metadata and building the path; failures inside the
                // file load are caught there and come back through loadException.
                loadException = ex;
                Tracer.Error(ex, $"PluginAssemblyLoader.TryLoadPluginFromDirectory: Loading plugin from '{pluginDirectoryPath}' failed");
                return false;
            }

            return isLoaded;
        }

        private Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, out PluginContext pluginContext, out Exception loadException)
        {
            Plugin loadedPlugin = null;

            var isLoaded = false;
            pluginContext = null;
            loadException = null;

            // The handler stays attached for the whole load, including type enumeration and
            // instantiation, which is when missing references usually surface.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            _pluginFilePath = pluginFilePath;
            _isUnloadable = isUnloadable;
            try
            {
                Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile: Unloadable: {_isUnloadable}, File: '{pluginFilePath}'");

                if (!File.Exists(pluginFilePath))
                {
                    Tracer.Error("Plugin file not found");
                    return false;
                }

                // Non-unloadable plugins share the default context; unloadable ones get their own
                // collectible context rooted at the plugin file, and isCollectible is always true
                // in that branch.
                _pluginAssemblyLoadContext = (!_isUnloadable
                    ? System.Runtime.Loader.AssemblyLoadContext.Default 
                    : new PluginAssemblyLoadContext(pluginFilePath, isCollectible: _isUnloadable));
                

                // Step 1: Load plugin assembly
                if (!this.TryLoadAssemblyFromFile(pluginFilePath, out var pluginAssembly, out var loadError))
                {
                    loadException = loadError;
                    return false;
                }

                Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromFile: Assembly '{pluginAssembly.FullName}' loaded");
                
                // GetTypes forces every type to load, so missing or broken dependencies show up
                // here, for example as a ReflectionTypeLoadException; the array itself is only
                // counted.
                Type[] types;
                try
                {
                    // Step 2: Load plugin entrypoint
                    types = pluginAssembly.GetTypes();
                }
                catch (Exception ex)
                {
                    loadException = ex;
                    Tracer.Error(ex, "PluginAssemblyLoader.TryLoadPluginFromFile: Failed to read plugin classes");
                    return false;
                }
 
                Tracer.Trace($"{types.Length} defined classes found (PluginAssemblyLoader.TryLoadPluginFromFile)");

                // Both entry classes must be found exactly once, and a failure with either one
                // ends the load with that error.
                if (!this.TryCreateClassInstance<Plugin>(pluginAssembly, "Zalbevan.Plugin", out loadedPlugin, out loadError))
                {
                    loadException = loadError;
                    return false;
                }

                if (!this.TryCreateClassInstance<ClientApplication>(pluginAssembly, "Zalbevan.ClientApplication", out var loadedClientApplication, out loadError))
                {
                    loadException = loadError;
                    return false;
                }

                // Hands the client application and the native API to the plugin and records its
                // file path.
                if (!this.TryLoadPluginFromClasses(pluginFilePath, loadedPlugin, loadedClientApplication))
                {
                    return false;
                }

                // The context is captured here before the finally block clears the field, so the
                // PluginContext keeps hold of it.
                pluginContext = new PluginContext(loadedPlugin, _pluginAssemblyLoadContext, _isUnloadable, metadata);
                isLoaded = true;
            }
            catch (Exception ex)
            {
                loadException = ex;
                Tracer.Error(ex, $"PluginAssemblyLoader.TryLoadPluginFromFile: Loading plugin from file '{pluginFilePath}' failed");
                return false;
            }
            finally
            {
                // The handler is detached before the context it uses is cleared.
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                _pluginAssemblyLoadContext = null;
            }

            return isLoaded;
        }

        private Boolean TryLoadAssemblyFromFile(String assemblyFilePath, out Assembly assembly)
        {
            // Used by the resolve handler, which needs only success or failure; errors are already
            // traced inside.
            return this.TryLoadAssemblyFromFile(assemblyFilePath, out assembly, out _);
        }

        private Boolean TryLoadAssemblyFromFile(String assemblyFilePath, out Assembly assembly, out Exception loadException)
        {
            var isAssemblyLoaded = false;
            loadException = null;
            assembly = null;

            try
            {
                Tracer.Trace($"PluginAssemblyLoader.TryLoadAssemblyFromFile: Unloadable: {_isUnloadable}, File: '{assemblyFilePath}'");
                
                // The collectible context loads through its own TryLoadAssembly; the default
                // context loads by path and throws on failure, and the catch below turns that into
                // false.
                if (_isUnloadable)
                {
                    if (!((PluginAssemblyLoadContext)_pluginAssemblyLoadContext).TryLoadAssembly(assemblyFilePath, out assembly, out loadException))
                    {
                        return false;
                    }
                }
                else
                {
                    assembly = _pluginAssemblyLoadContext.LoadFromAssemblyPath(assemblyFilePath);
                }

                // Covers a context that reports success but returns no assembly.
                if (assembly == null)
                {
                    // Keeps any exception the context reported and only creates a
                    // BadImageFormatException when there is none.
                    loadException ??= new BadImageFormatException($"PluginAssemblyLoader.TryLoadAssemblyFromFile: Failed to load '{assemblyFilePath}'");
                    Tracer.Error($"PluginAssemblyLoader.TryLoadAssemblyFromFile: Failed to load '{assemblyFilePath}'");
                    return false;
                }

                isAssemblyLoaded = true;
            }
            catch (Exception ex)
            {
                loadException = ex;
                Tracer.Error(ex, $"PluginAssemblyLoader.TryLoadAssemblyFromFile: Failed to load '{assemblyFilePath}'");
                assembly = null;
                return false;
            }

            return isAssemblyLoaded;
        }

        /// <summary>
        /// Runs for every failed assembly resolution in the app domain while a load is in progress,
        /// not only for plugin requests. It tries three sources in order: a reference of the
        /// executing assembly with the same simple name, loaded by name into the current context; a
        /// DLL of that name combined with the path from GetFilePath of the executing assembly; and
        /// a DLL of that name in the plugin's directory. Returning null lets the runtime report the
        /// failure.
        /// </summary>
        private Assembly OnAssemblyResolve(System.Object sender, ResolveEventArgs args)
        {
            try
            {
                var requestingAssemblyName = args.RequestingAssembly?.GetName();

                Tracer.Error($"PluginAssemblyLoader.OnAssemblyResolve: Plugin '{requestingAssemblyName?.Name}' v{requestingAssemblyName?.Version} requesting '{args.Name}'");

                // Extract assembly name from args.Name because it might include more than just the
                // assembly simple name; e.g. args.Name == "Interop.iTunesLib, Version=1.13.0.0, Culture=neutral, PublicKeyToken=d232b8c161e52848"
                var referencedAssemblyName = args.Name.SplitByFirst(',')[0];

                // Step 1: First resolve any plugin dependency
                var serviceAssembly = Assembly.GetExecutingAssembly();
                var assemblyServiceDir = serviceAssembly.GetFilePath();

                var referencedAssemblies = serviceAssembly.GetReferencedAssemblies();
                for (var i = 0; i < referencedAssemblies.Length; i++)
                {
                    var serviceReference = referencedAssemblies[i];
                    // Names are compared without regard to case, so a request for Foo matches a
                    // reference named foo.
                    if (!serviceReference.Name.EqualsNoCase(referencedAssemblyName)) continue;

                    Tracer.Trace($"PluginAssemblyLoader.OnAssemblyResolve: Resolving referenced assembly '{serviceReference.FullName}'");
                    // Loads by the reference's full name through the same context as the plugin,
                    // so the dependency sits beside it.
                    var referencedAssembly = _pluginAssemblyLoadContext.LoadFromAssemblyName(serviceReference);
                    Tracer.Trace($"PluginAssemblyLoader.OnAssemblyResolve: Loaded '{referencedAssembly.GetFilePathName()}'");
                    return referencedAssembly;
                }

                // Step 2: Attempt to resolve plugin directory
                var pluginDependencyPath = Path.Combine(assemblyServiceDir, referencedAssemblyName) + ".dll";

                // Both file probes go through TryLoadAssemblyFromFile, so they use the same
                // context and the same unloadable handling as the plugin itself.
                if (!this.TryLoadAssemblyFromFile(pluginDependencyPath, out var referencedPluginAssembly))
                {
                    // Second probe: with the plugin at X/P.dll and a request for Dep, this tries
                    // X/Dep.dll.
                    pluginDependencyPath = Path.Combine(Path.GetDirectoryName(_pluginFilePath), referencedAssemblyName) + ".dll";

                    if (this.TryLoadAssemblyFromFile(pluginDependencyPath, out var referencedPluginAssembly2))
                    {
                        return referencedPluginAssembly2;
                    }

                    Tracer.Error($"PluginAssemblyLoader.OnAssemblyResolve: Failed to resolve referenced assembly '{args.Name}'");
                }
                else
                {
                    return referencedPluginAssembly;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are traced and turned into a null result, so the runtime reports an
                // unresolved assembly to whatever load triggered the request.
                Tracer.Error(ex, $"PluginAssemblyLoader.OnAssemblyResolve: Failed to resolve referenced assembly '{args.Name}'");
            }

            return null;
        }

        /// <summary>
        /// Calls the plugin's internal load with the client application and native API; only if
        /// that succeeds is the PluginFilePath property set by name, so false means the path was
        /// never set.
        /// </summary>
        private Boolean TryLoadPluginFromClasses(System.String pluginFilePath, Plugin loadedPlugin, ClientApplication loadedClientApplication)
        {
            if (!loadedPlugin.InvokeInternalLoad(loadedClientApplication, _nativeApi))
            {
                return false;
            }
            
            loadedPlugin.SetPropertyValue("PluginFilePath", pluginFilePath);

            Tracer.Trace($"PluginAssemblyLoader.TryLoadPluginFromClasses: File: '{pluginFilePath}' successfully loaded and proxied.");
            return true;
        }

        /// <summary>
        /// Finds classes matching className through GetClasses and creates the single match with
        /// its public parameterless constructor; zero or several matches both fail, so two matches
        /// give the message "2 plugin classes found".
        /// </summary>
        private Boolean TryCreateClassInstance<T>(Assembly assembly, String className, out T instantiatedClass, out Exception error) where T : class
        {
            error = null;
            instantiatedClass = default;

            try
            {
                Tracer.Verbose($"PluginAssemblyLoader.TryCreateClassInstance: Looking for '{className}'...");
                var pluginClasses = assembly.GetClasses(className);

                if (pluginClasses.Count != 1)
                {
                    error = new InvalidOperationException($"Cannot find class '{className}' in plugin file. {pluginClasses.Count} plugin classes found.");
                    Tracer.Error($"Cannot find class '{className}' in plugin file");
                    return false;
                }

                // as T gives null when the created type does not derive from T, which is reported
                // as a failed instantiation rather than as a cast exception.
                instantiatedClass = Activator.CreateInstance(pluginClasses[0]) as T;
                if (instantiatedClass == null)
                {
                    error = new InvalidOperationException($"Assembly.CreateInstance({pluginClasses[0].FullName}) failed.");
                    Tracer.Error($"Instantiation of class '{className}' failed.");
                    return false;
                }
            }
            catch (TargetInvocationException tie)
            {
                // Constructor exceptions arrive wrapped in TargetInvocationException; the inner
                // one is reported, so callers see the plugin's own error.
                error = tie.InnerException ?? tie;
                Tracer.Error(error, $"PluginAssemblyLoader.TryCreateClassInstance: Failed to create an instance of class '{className}'");
                return false;
            }
            catch (Exception loadException)
            {
                error = loadException;
                Tracer.Error(loadException, $"PluginAssemblyLoader.TryCreateClassInstance: Failed to create an instance of class '{className}'");
                return false;
            }

            return true;
        }
    }
}
