/*
 * Loads a plug-in assembly and wraps it in a PluginContext. The assembly comes either from a
 * directory, whose package metadata names the plug-in file, or straight from a file. Each static
 * entry point creates a new loader instance, so the per-load fields (file path, unloadable flag,
 * load context) start fresh for every load. While a load runs, an AppDomain.AssemblyResolve
 * handler uses those same fields to find missing dependencies and loads them into the plug-in's
 * context. The main assembly must yield one Plugin and one ClientApplication class, which are
 * instantiated before the plug-in's load hook runs.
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
        /// Passed to the plug-in's load hook in TryLoadPluginFromClasses.
        /// </summary>
        private readonly INativeApi _nativeApi;

        /// <summary>
        /// Set during a file load; OnAssemblyResolve uses its directory as the last place to look
        /// for dependency DLLs.
        /// </summary>
        private string _pluginFilePath;

        /// <summary>
        /// True selects a private PluginAssemblyLoadContext and false the default context;
        /// TryLoadAssemblyFromFile relies on it to know which context type is held.
        /// </summary>
        private Boolean _isUnloadable;

        /// <summary>
        /// Non-null only while TryLoadPluginFromFile runs and cleared in its finally block; the
        /// returned PluginContext keeps its own reference.
        /// </summary>
        private AssemblyLoadContext _assemblyLoadContext;

        /// <summary>
        /// Discards the exception, so callers get only the success flag and the context.
        /// </summary>
        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext)
            => TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, nativeApi, out pluginContext, out _);

        /// <summary>
        /// On failure pluginContext stays null and loadException holds the caught or produced
        /// cause; a directory without valid metadata returns false with a null exception.
        /// </summary>
        public static Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, INativeApi nativeApi, out PluginContext pluginContext, out Exception loadException)
        {
            pluginContext = null;

            Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(TryLoadPluginFromDirectory)}: Loading plug-in from directory: \"{pluginDirectoryPath}\".");
            loadException = null;
            // A new instance per call keeps the per-load fields from carrying over between
            // successive loads.
            if (new PluginAssemblyLoader(nativeApi).TryLoadPluginFromDirectory(pluginDirectoryPath, isUnloadable, out pluginContext, out loadException))
            {
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(TryLoadPluginFromDirectory)}: Loaded plug-in: \"{pluginContext.Name}\" from: \"{pluginDirectoryPath}\".");
                
                return true;
            }

            return false;
        }

        public static bool TryLoadPluginFromFile(string pluginFilePath, bool isUnloadable, PluginLibraryPackageMetadata metadata, INativeApi nativeApi, out PluginContext pluginContext)
            => TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, nativeApi, out pluginContext, out _);

        /// <summary>
        /// Loads from a file using metadata the caller already holds; a nonexistent file returns
        /// false with loadException left null.
        /// </summary>
        public static bool TryLoadPluginFromFile(
            String pluginFilePath,
            Boolean isUnloadable,
            PluginLibraryPackageMetadata metadata,
            INativeApi nativeApi,
            out PluginContext pluginContext,
            out Exception loadException)
        {
            Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(TryLoadPluginFromFile)}: Loading plug-in from file: \"{pluginFilePath}\".");

            pluginContext = null;

            if (new PluginAssemblyLoader(nativeApi).TryLoadPluginFromFile(pluginFilePath, isUnloadable, metadata, out pluginContext, out loadException))
            {
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(TryLoadPluginFromFile)}: Loaded plug-in: \"{pluginContext.Name}\" from: \"{pluginFilePath}\".");

                return true;
            }

            return false;
        }

        private PluginAssemblyLoader(INativeApi nativeApi)
        {
            this._nativeApi = nativeApi;
        }

        /// <summary>
        /// Reads PluginLibraryPackageMetadata from the directory, lets it name the plug-in file,
        /// then hands off to the file loader; an exception thrown while reading metadata is caught
        /// and returned in e.
        /// </summary>
        private Boolean TryLoadPluginFromDirectory(String pluginDirectoryPath, Boolean isUnloadable, out PluginContext pluginContext, out Exception e)
        {
            pluginContext = null;
            e = null;

            try
            {
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromDirectory)}: Plug-in directory is: \"{pluginDirectoryPath}\", unloadable: {isUnloadable}.");

                if (LibraryPackageMetadata.TryReadFromDirectory<PluginLibraryPackageMetadata>(pluginDirectoryPath, out var metadata))
                {
                    var pluginPath = metadata.GetPluginFilePath(pluginDirectoryPath);
                    return this.TryLoadPluginFromFile(pluginPath, isUnloadable, metadata, out pluginContext, out e);
                }

                Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromDirectory)}: The plug-in directory does not contain a valid metadata file.");

                return false;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromDirectory)}: Not able to load plug-in from directory: \"{pluginDirectoryPath}\".");

                e = ex;

                return false;
            }
        }

        /// <summary>
        /// Runs the whole load: hooks dependency resolution, picks a load context, loads the main
        /// assembly, forces its types to load, creates the Plugin and ClientApplication instances
        /// and runs the plug-in's load hook.
        /// </summary>
        private Boolean TryLoadPluginFromFile(String pluginFilePath, Boolean isUnloadable, PluginLibraryPackageMetadata metadata, out PluginContext pluginContext, out Exception e)
        {
            Plugin plugin = default;
            ClientApplication clientApplication = default;

            pluginContext = null;
            e = null;

            // Subscribed before the try so that the finally block, which every return path passes
            // through, removes it again; otherwise the static event would keep this loader alive
            // and keep resolving for later loads.
            AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolve;
            try
            {
                this._pluginFilePath = pluginFilePath;
                this._isUnloadable = isUnloadable;

                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: Plug-in file is: \"{pluginFilePath}\", unloadable: {this._isUnloadable}.");

                if (!File.Exists(pluginFilePath))
                {
                    Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: The file does not exist.");

                    return false;
                }

                // An unloadable plug-in gets its own context so it can be released later;
                // otherwise it goes into the default context, which cannot be unloaded.
                this._assemblyLoadContext = this._isUnloadable
                    ? new PluginAssemblyLoadContext(pluginFilePath, this._isUnloadable)
                    : AssemblyLoadContext.Default;

                if (!this.TryLoadAssemblyFromFile(pluginFilePath, out var pluginAssembly, out var exception))
                {
                    e = exception;
                    return false;
                }
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: Loaded plug-in (main) assembly: {pluginAssembly.FullName}.");

                Type[] types;
                try
                {
                    // GetTypes loads every type up front, so a missing dependency shows up here,
                    // after OnAssemblyResolve has been tried, rather than later inside plug-in
                    // code.
                    types = pluginAssembly.GetTypes();
                }
                catch (Exception ex)
                {
                    e = ex;
                    Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: Not able to load types of plug-in (main) assembly.");

                    return false;
                }
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: The plug-in (main) assembly has {types.Length} types.");

                // The || short-circuits, so ClientApplication is created only after Plugin
                // succeeded; e ends up holding the exception of whichever call failed.
                if (!this.TryCreateClassInstance<Plugin>(pluginAssembly, "Plugin", out plugin, out e) ||
                    !this.TryCreateClassInstance<ClientApplication>(pluginAssembly, "ClientApplication", out clientApplication, out e))
                {
                    return false;
                }

                if (!this.TryLoadPluginFromClasses(pluginFilePath, plugin, clientApplication))
                {
                    return false;
                }

                // The context goes into PluginContext before the finally block clears the field,
                // so the plug-in keeps its load context.
                pluginContext = new PluginContext(plugin, this._assemblyLoadContext, this._isUnloadable, metadata);

                return true;
            }
            catch (Exception ex)
            {
                e = ex;
                Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromFile)}: Not able to load plug-in from file: \"{pluginFilePath}\".");

                return false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= this.OnAssemblyResolve;
                // Cleared so the loader does not hold the context past this load.
                this._assemblyLoadContext = null;
            }
        }

        private Boolean TryLoadAssemblyFromFile(String filePath, out Assembly pluginAssembly)
            => this.TryLoadAssemblyFromFile(filePath, out pluginAssembly, out _);

        /// <summary>
        /// During TryLoadPluginFromFile an unloadable load always holds a
        /// PluginAssemblyLoadContext, which the cast below relies on; OnAssemblyResolve also calls
        /// this method for dependency files, and those land in the same context.
        /// </summary>
        private Boolean TryLoadAssemblyFromFile(String filePath, out Assembly assembly, out Exception exception)
        {
            exception = null;
            assembly = null;

            try
            {
                Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadAssemblyFromFile)}: Loading assembly from: \"{filePath}\", unloadable: {this._isUnloadable}.");

                if (this._isUnloadable)
                {
                    if (!((PluginAssemblyLoadContext)this._assemblyLoadContext).TryLoadAssembly(filePath, out assembly, out exception))
                    {
                        return false;
                    }
                }
                else
                {
                    assembly = this._assemblyLoadContext.LoadFromAssemblyPath(filePath);
                }

                // A null assembly without an exception becomes a BadImageFormatException so the
                // caller gets a cause, while an exception already set by the context is kept.
                if (assembly == null)
                {
                    exception ??= new BadImageFormatException($"Failed to load assembly from: \"{filePath}\".");
                    Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadAssemblyFromFile)}: Cannot load the assembly from file: \"{filePath}\". Check that is a valid .NET assembly.");

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadAssemblyFromFile)}: Cannot load the assembly from file: \"{filePath}\".");
                assembly = null;

                return false;
            }
        }

        /// <summary>
        /// Searches three places in order: the executing assembly's own references, a DLL beside
        /// the executing assembly, then a DLL in the plug-in's directory. The first hit is
        /// returned, and returning null tells the runtime the name was not resolved.
        /// </summary>
        private Assembly OnAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            try
            {
                var requestingAssemblyName = args.RequestingAssembly?.GetName();
                Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.OnAssemblyResolve)}: Resolving dependency '{requestingAssemblyName?.Name}, {requestingAssemblyName?.Version}' for plug-in '{args.Name}'.");

                var assemblyName = args.Name.SplitByFirst(',')[0];
                var coreAssembly = Assembly.GetExecutingAssembly();

                var dependencies = coreAssembly.GetReferencedAssemblies();
                for (var i = 0; i < dependencies.Length; i++)
                {
                    var dependency = dependencies[i];
                    // A name the core assembly already references is loaded by that reference into
                    // the plug-in's context, so the plug-in gets the version the core assembly
                    // references rather than a file from its own folder.
                    if (dependency.Name.EqualsNoCase(assemblyName))
                    {
                        Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.OnAssemblyResolve)}: Resolved from core assembly dependency '{dependency.FullName}'.");
                        var coreDependencyAssembly = this._assemblyLoadContext.LoadFromAssemblyName(dependency);
                        Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.OnAssemblyResolve)}: Core dependency has file path '{coreDependencyAssembly.GetFilePathName()}'.");
                        return coreDependencyAssembly;
                    }
                }

                // For "Foo.Utils" this builds the path from GetFilePath of the core assembly
                // combined with "Foo.Utils" plus ".dll".
                var dllFileName = $"{Path.Combine(coreAssembly.GetFilePath(), assemblyName)}.dll";
                if (TryLoadAssemblyFromFile(dllFileName, out var resolvedAssembly))
                {
                    return resolvedAssembly;
                }

                var pluginDependencyDllFileName = $"{Path.Combine(Path.GetDirectoryName(this._pluginFilePath), assemblyName)}.dll";
                if (!TryLoadAssemblyFromFile(pluginDependencyDllFileName, out var pluginDependencyAssembly))
                {
                    Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.OnAssemblyResolve)}: Cannot find dependency '{args.Name}'.");
                }

                // When the last lookup fails the out variable is null, so null is returned.
                return pluginDependencyAssembly;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.OnAssemblyResolve)}: Cannot resolve dependency '{args.Name}'.");
            }

            return null;
        }

        /// <summary>
        /// Calls the plug-in's InvokeInternalLoad with the client application and native API, and
        /// sets its FilePath property only when that call reports success.
        /// </summary>
        private Boolean TryLoadPluginFromClasses(String filePath, Plugin plugin, ClientApplication clientApplication)
        {
            if (!plugin.InvokeInternalLoad(clientApplication, this._nativeApi))
            {
                return false;
            }

            plugin.SetPropertyValue("FilePath", filePath);

            Tracer.Trace($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryLoadPluginFromClasses)}: Plug-in loaded from file: \"{filePath}\".");

            return true;
        }

        /// <summary>
        /// GetClasses must return exactly one class for the name, and zero or several matches fail
        /// with an InvalidOperationException that gives the count. The class is created with its
        /// parameterless constructor and must be assignable to T; otherwise the 'as' cast yields
        /// null, which also fails.
        /// </summary>
        private Boolean TryCreateClassInstance<T>(Assembly assembly, String className, out T classInstance, out Exception e) where T : class
        {
            classInstance = null;
            e = null;

            try
            {
                Tracer.Verbose($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryCreateClassInstance)}: Creating class '{className}'.");

                var classes = assembly.GetClasses(className);
                if (classes.Count != 1)
                {
                    Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryCreateClassInstance)}: Class '{className}' not found or found with unexpected number of instances {classes.Count}.");
                    e = new InvalidOperationException($"Unexpected number of class instances of type {className}: {classes.Count}.");

                    return false;
                }

                classInstance = Activator.CreateInstance(classes[0]) as T;
                if (classInstance == null)
                {
                    e = new InvalidOperationException($"Cannot create an instance of the plug-in class {classes[0].FullName}.");
                    Tracer.Error($"{nameof(PluginAssemblyLoader)}.{nameof(this.TryCreateClassInstance)}: Class '{className}' cannot be created.");

                    return false;
                }

                return true;
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the exception thrown inside the created class's constructor so callers
                // see the real cause.
                e = ex.InnerException ?? ex;
                Tracer.Error(e, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryCreateClassInstance)}: Class '{className}' cannot be created.");
            }
            catch (Exception ex)
            {
                e = ex;
                Tracer.Error(ex, $"{nameof(PluginAssemblyLoader)}.{nameof(this.TryCreateClassInstance)}: Class '{className}' cannot be created.");
            }

            return false;
        }
    }
}
