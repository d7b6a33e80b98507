/*
 * Isolated assembly load context for one plugin, named after its file and rooted at its folder.
 * The plugin's own files are loaded from a stream rather than by path. When the plugin references
 * another assembly, Load sends the plugin API, service and BelraNix assemblies to the default
 * context so every plugin shares one copy. It then looks for a matching file anywhere under the
 * plugin folder and otherwise falls back to the default context. Unmanaged libraries are searched
 * for under the plugin folder by bare, .dll and .so names.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    internal class PluginLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// Root of every managed and unmanaged file search; subfolders are included.
        /// </summary>
        private readonly DirectoryInfo _pluginDirectory;

        /// <summary>
        /// isCollectible is passed straight to the base context, which decides whether this context
        /// can later be unloaded.
        /// </summary>
        public PluginLoadContext(String pluginFilePath, Boolean isCollectible)
            : base(Path.GetFileName(pluginFilePath), isCollectible)
        {
            this._pluginDirectory = new DirectoryInfo(Path.GetDirectoryName(pluginFilePath));
        }

        public Assembly LoadAssembly(String assemblyFilePath)
        {
            try
            {
                //
                // Using AssemblyLoadContext::InternalLoad(RuntimeAssemblyName) fails to load the assembly - it fails to find it.
                // This workaround does work, but the assembly cannot be unloaded.
                //

                using (FileStream fileStream = File.Open(assemblyFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The stream is disposed once LoadFromStream returns, so the file is not held
                    // open; any failure is logged and gives null.
                    return this.LoadFromStream(fileStream);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to load the plugin at " + assemblyFilePath + ".");
                return null;
            }
        }

        /// <summary>
        /// The runtime calls this when code in this context needs an assembly not yet loaded here;
        /// returning null lets the runtime carry on with its default resolution.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            // Redirect wraps the requested name so the shared helper receives it by reference.
            Redirect redirect = new Redirect { AssemblyName = assemblyName };

            try
            {
                Tracer.Trace($"Redirecting {assemblyName}... ");

                //
                // Redirect the plugin API assembly to always load the same version. This eliminates cross-load-context
                // compilation and prevents a common coding error in plugins.
                //

                if (CommonStrings.PluginApiAssemblyName.EqualsNoCase(assemblyName.Name))
                {
                    return LoadAssemblyUsingDefaultLoadContextLoadFromAssemblyName(ref redirect);
                }

                // The service and BelraNix assemblies are likewise taken from the default context,
                // the same as the plugin API.
                if (CommonStrings.ZalbevanServiceAssemblyName.EqualsNoCase(assemblyName.Name))
                {
                    return LoadAssemblyUsingDefaultLoadContextLoadFromAssemblyName(ref redirect);
                }

                if (CommonStrings.BelraNixAssemblyName.EqualsNoCase(assemblyName.Name))
                {
                    return LoadAssemblyUsingDefaultLoadContextLoadFromAssemblyName(ref redirect);
                }

                //
                // Try to load the assembly using its name as a plugin assembly file path.
                //

                if (this.TryResolveAssemblyToPath(assemblyName, out String assemblyFilePath))
                {
                    // A file found under the plugin folder is loaded into this context; if that
                    // load fails, null is returned with no fallback to the default context.
                    Assembly assembly = this.LoadAssembly(assemblyFilePath);
                    Tracer.Trace($"Redirected {assemblyName} to {assembly?.FullName}.");
                    return assembly;
                }

                //
                // Just return the default resolving behavior.
                //

                return LoadAssemblyUsingDefaultLoadContextLoadFromAssemblyName(ref redirect);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to redirect and load {assemblyName}.");
                return null;
            }
        }

        /// <summary>
        /// The plain file name wins over the -Plugin one when both exist, and the first match in
        /// enumeration order across subfolders is used.
        /// </summary>
        private Boolean TryResolveAssemblyToPath(AssemblyName assemblyName, out String assemblyFilePath)
        {
            // Look for an assembly with the file name AssemblyName.dll or AssemblyName-Plugin.dll

            String fileName = assemblyName.Name + ".dll";

            if (this.TryGetAssemblyFilePath(fileName, out assemblyFilePath))
            {
                return true;
            }

            fileName = assemblyName.Name + "-Plugin.dll";

            return this.TryGetAssemblyFilePath(fileName, out assemblyFilePath);
        }

        /// <summary>
        /// Returning IntPtr.Zero tells the runtime to fall back to its own native library probing.
        /// </summary>
        protected override IntPtr LoadUnmanagedDll(String unmanagedDllName)
        {
            try
            {
                Tracer.Trace("Resolving unmanaged DLL \"" + unmanagedDllName + "\"... ");

                if (this.TryResolveUnmanagedDllToPath(unmanagedDllName, out String dllFilePath) == false)
                {
                    Tracer.Error("Failed to find unmanaged DLL " + unmanagedDllName);
                    return IntPtr.Zero;
                }

                Tracer.Trace("Resolved unmanaged DLL \"" + dllFilePath + "\"... ");
                return this.LoadUnmanagedDllFromPath(dllFilePath);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, nameof(this.LoadUnmanagedDll) + " failed for \"" + unmanagedDllName + "\".");
                return IntPtr.Zero;
            }
        }

        private Boolean TryResolveUnmanagedDllToPath(String unmanagedDllName, out String dllFilePath)
        {
            // Returns the full path of the first file under the plugin folder, subfolders
            // included, that matches the name pattern, or null.
            String FindLibrary(String name) =>
                this._pluginDirectory.EnumerateFiles(name, SearchOption.AllDirectories).FirstOrDefault()?.FullName;

            // Try to load the library as specified
            dllFilePath = FindLibrary(unmanagedDllName) ??

            // Try to load using .dll extension
            FindLibrary(unmanagedDllName + ".dll") ??

            // Try to load using .so (shared object library)
            FindLibrary(unmanagedDllName + ".so");

            // For example, 'libfoo' tries libfoo, then libfoo.dll, then libfoo.so, and stops at
            // the first one found.
            return dllFilePath != null;
        }

        private static Assembly LoadAssemblyUsingDefaultLoadContextLoadFromAssemblyName(ref Redirect redirect)
        {
            AssemblyName assemblyName = redirect.AssemblyName;

            try
            {
                // A name ending in -Plugin, in any case, returns null, so such assemblies can only
                // come from this context's own file search.
                if (assemblyName.Name.EndsWithNoCase("-Plugin") == true)
                {
                    //
                    // Plugin assemblies are not resolved from the default load context.
                    //

                    return null;
                }

                Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName);

                Tracer.Trace($"Resolved Plugin::Load load using AssemblyLoadContext::LoadFromAssemblyName({assemblyName}) to {assembly?.FullName} from {assembly?.GetFilePathName()}");
                return assembly;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to load using AssemblyLoadContext::LoadFromAssemblyName({assemblyName}).");

                // The fallback probes beside the executing assembly: the GetFilePath result is
                // used as a directory and Name.dll is appended; an exception here propagates to
                // the caller's catch, which returns null.
                String dllDirectoryPath = Assembly.GetExecutingAssembly().GetFilePath();
                String assemblyFilePath = Path.Combine(dllDirectoryPath, assemblyName.Name + ".dll");

                Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyFilePath);
                Tracer.Trace("Resolved Plugin::Load load using AssemblyLoadContext::LoadFromAssemblyName(" + assemblyName + ") to " + assembly?.FullName + " from " + assembly?.GetFilePathName());
                return assembly;
            }
        }

        private Boolean TryGetAssemblyFilePath(String fileName, out String assemblyFilePath)
        {
            // Refresh rereads the folder state so Exists reflects changes made since construction.
            this._pluginDirectory.Refresh();

            if (this._pluginDirectory?.Exists == true)
            {
                // Only the first enumerated match is used, because the loop returns on it.
                foreach (FileInfo fileInfo in this._pluginDirectory.EnumerateFiles(fileName, SearchOption.AllDirectories))
                {
                    assemblyFilePath = fileInfo.FullName;
                    return true;
                }
            }
            else
            {
                Tracer.Warning($"The plugin directory {this._pluginDirectory?.FullName} did not exist.");
            }

            assemblyFilePath = null;
            return false;
        }

        /// <summary>
        /// Holds only the requested name and is passed by ref to the default-context helper.
        /// </summary>
        private struct Redirect
        {
            public AssemblyName AssemblyName;
        }
    }
}
