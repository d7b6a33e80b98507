/*
 * Gives each plugin its own load context, named after its main file and optionally collectible.
 * Managed dependencies are searched for in the plugin's folder and its subfolders and loaded into
 * that context. The plugin API, the service and the BelraNix assemblies always come from the
 * default context, so plugin and host share their types. Native libraries are found by file name
 * in the same folder tree.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    internal class ZalbevanAssemblyLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// The folder that holds the plugin's main assembly; every search covers its subfolders
        /// too.
        /// </summary>
        private readonly DirectoryInfo _shadowCopyDirectory;

        public ZalbevanAssemblyLoadContext(String assemblyPath, Boolean useCollectible)
            : base(Path.GetFileName(assemblyPath), useCollectible)
        {
            this._shadowCopyDirectory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath));
        }

        public Assembly LoadAssembly(String filePath)
            => this.TryLoadAssembly(filePath, out var assembly, out var _) ? assembly : null;

        public Boolean TryLoadAssembly(String filePath, out Assembly assembly, out Exception exception)
        {
            var retValue = false;
            assembly = null;
            exception = null;
            try
            {
                // The sharing flags let the file be replaced or deleted while open, and loading
                // from a stream leaves no handle on the file once the using block ends.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    assembly = this.LoadFromStream(stream);
                    retValue = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                Tracer.Error(ex, "TryLoadAssembly - Failed to load \"" + filePath + "\"");
                retValue = false;
            }
            return retValue;
        }

        /// <summary>
        /// The two shared names and BelraNix go straight to the default context. Any other name is
        /// tried as name.dll and then name.exe in the plugin folder, and falls back to the default
        /// context when neither exists. A file that is found but fails to load yields null.
        /// </summary>
        protected override Assembly Load(AssemblyName name)
        {
            Assembly retValue = null;
            try
            {
                Tracer.Trace($"ResolveAssemblyToPath {name}");
                if (name.Name.EqualsNoCase(CommonStrings.PluginApiAssemblyName))
                {
                    retValue = ResolveAssemblyInDefault();
                }
                else if (name.Name.EqualsNoCase(CommonStrings.ZalbevanServiceAssemblyName))
                {
                    retValue = ResolveAssemblyInDefault();
                }
                else if (!name.Name.EqualsNoCase(CommonStrings.BelraNixAssemblyName))
                {
                    if (this.TryResolveAssemblyToPath(name, out var assemblyFilePath))
                    {
                        var resolvedAssembly = this.LoadAssembly(assemblyFilePath);
                        Tracer.Trace($"Resolved \"{name}\" to \"{resolvedAssembly?.FullName}\"");
                        retValue = resolvedAssembly;
                    }
                    else
                    {
                        retValue = ResolveAssemblyInDefault();
                    }
                }
                else
                {
                    retValue = ResolveAssemblyInDefault();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Unable to resolve \"{name}\"");
                retValue = null;
            }
            return retValue;

            Assembly ResolveAssemblyInDefault()
            {
                try
                {
                    // Resource assemblies return null rather than being looked up by name in the
                    // default context.
                    if (name.Name.EndsWithNoCase(".resources"))
                    {
                        return null;
                    }
                    var assemblyInDefault = AssemblyLoadContext.Default.LoadFromAssemblyName(name);
                    Tracer.Trace($"Search Default Folder File: \"{assemblyInDefault?.FullName}\" Path: \"{assemblyInDefault?.GetFilePathName()}\"");

                    return assemblyInDefault;
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, $"Search Default Folder Exception Name: \"{name}\"");

                    // When the default context can't resolve the name, <name>.dll is loaded by
                    // path from the folder GetFilePath gives for the executing assembly; a failure
                    // here reaches the outer catch and yields null.
                    var path = Path.Combine(Assembly.GetExecutingAssembly().GetFilePath(), $"{name.Name}.dll");

                    var assemblyFromPath = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                    Tracer.Trace($"Search Default Folder File: \"{assemblyFromPath?.FullName}\" Path: \"{assemblyFromPath?.GetFilePathName()}\"");

                    return assemblyFromPath;
                }
            }
        }

        // Called when the plugin loads an unmanaged library that the default probing doesn't find
        protected override IntPtr LoadUnmanagedDll(String name)
        {
            // IntPtr.Zero, returned when no file is found or loading throws, lets the runtime go
            // on with its own probing.
            var retValue = IntPtr.Zero;
            try
            {
                Tracer.Trace($"Attempting Load Plugin UnmanagedDll \"{name}\"");
                if (this.TryResolveUnmanagedDllToPath(name, out var path))
                {
                    Tracer.Trace($"Resolved Plugin UnmanagedDll \"{path}\"");
                    retValue = this.LoadUnmanagedDllFromPath(path);
                }
                else
                {
                    Tracer.Error($"Failed to resolve \"{name}");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to load \"{name}\"");
            }

            return retValue;
        }

        private Boolean TryResolveUnmanagedDllToPath(String name, out String path)
        {
            String FindLibrary(String fileName) => this._shadowCopyDirectory.EnumerateFiles(fileName, SearchOption.AllDirectories).FirstOrDefault()?.FullName;
            // Tries the exact name, then with .so, then with .dylib, taking the first match at any
            // depth: "libfoo" checks "libfoo", "libfoo.so" and "libfoo.dylib". A missing folder
            // throws here, and LoadUnmanagedDll catches it.
            path = FindLibrary(name) ?? FindLibrary($"{name}.so") ?? FindLibrary($"{name}.dylib");
            return path != null;
        }

        private Boolean TryResolveAssemblyToPath(AssemblyName name, out String path)
            => this.LookForAssembly($"{name.Name}.dll", out path) || this.LookForAssembly($"{name.Name}.exe", out path);

        private Boolean LookForAssembly(String filename, out String path)
        {
            // Refresh makes Exists reflect the disk now rather than a cached state; the first file
            // found at any depth wins.
            this._shadowCopyDirectory.Refresh();
            if (this._shadowCopyDirectory?.Exists == true)
            {
                foreach (var file in this._shadowCopyDirectory.EnumerateFiles(filename, SearchOption.AllDirectories))
                {
                    path = file.FullName;
                    return true;
                }
            }
            else
            {
                Tracer.Warning($"Missing shadow copy directory - {this._shadowCopyDirectory?.FullName}.");
            }

            path = null;
            return false;
        }
    }
}
