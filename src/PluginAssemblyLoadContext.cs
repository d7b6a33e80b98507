/*
 * Loads a plugin assembly and its dependencies into an isolated context, reading each file through
 * a stream and remembering the path it came from. When the runtime asks Load for a dependency,
 * three shared names go to the default context. Other names are searched for as ".dll" and then
 * ".exe" anywhere under the plugin's folder, and the default context is the fallback. Native
 * libraries are found by LoadUnmanagedDll in the same folder tree, under the bare name, then
 * ".dll", then ".dylib". The folder is fixed at construction from the plugin file's path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Zalbevan;

internal class PluginAssemblyLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// Folder that holds the plugin file; every managed and native lookup searches it and all of
    /// its subfolders.
    /// </summary>
    private readonly DirectoryInfo directory;

    /// <summary>The file each assembly of this context was read from, since an assembly loaded from a stream has no Location.</summary>
    private readonly ConditionalWeakTable<Assembly, String> filePaths = new ConditionalWeakTable<Assembly, String>();

    /// <summary>
    /// The context takes the plugin's file name as its name, and isCollectible decides whether the
    /// base context can later be unloaded.
    /// </summary>
    public PluginAssemblyLoadContext(String assemblyFilePath, Boolean isCollectible)
        : base(Path.GetFileName(assemblyFilePath), isCollectible)
    {
        // For a path such as "C:\p\Plugin.dll" the search root is "C:\p".
        this.directory = new DirectoryInfo(Path.GetDirectoryName(assemblyFilePath)!);
    }

    /// <summary>The file this context read the assembly from, or null.</summary>
    public String GetFilePathName(Assembly assembly) => this.filePaths.TryGetValue(assembly, out var path) ? path : null;

    /// <summary>
    /// Failure gives null, and the exception is dropped after TryLoadAssembly has logged it.
    /// </summary>
    public Assembly LoadAssembly(String path) =>
        this.TryLoadAssembly(path, out var assembly, out _) ? assembly : null;

    /// <summary>
    /// Any error, such as a missing file or a bad image, yields false with assembly null and the
    /// exception in the out parameter. The stream is shared for read and write so other processes
    /// can keep the file open, and the using disposes it when the method returns.
    /// </summary>
    public Boolean TryLoadAssembly(String path, out Assembly assembly, out Exception exception)
    {
        assembly = null;
        exception = null;
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            assembly = this.LoadFromStream(stream);
            // AddOrUpdate is used rather than Add, which throws on a key already present. The weak
            // table does not keep the assembly alive.
            this.filePaths.AddOrUpdate(assembly, path);
            return true;
        }
        catch (Exception e)
        {
            exception = e;
            Tracer.Error(e, $"Failed to load the assembly {path}");
            return false;
        }
    }

    /// <summary>
    /// The order of checks matters. Shared names go to the default context first, then the plugin
    /// folder is searched, then the default context is tried as a fallback. Any exception is logged
    /// and null is returned.
    /// </summary>
    protected override Assembly Load(AssemblyName assemblyName)
    {
        try
        {
            Tracer.Trace($"Loading the assembly {assemblyName}.");
            // These assemblies always come from the default context so their types are shared. A
            // private copy would create distinct types, and plugin classes would no longer match
            // Zalbevan.Plugin.
            if (assemblyName.Name.EqualsNoCase(CommonStrings.PluginApiAssemblyName) ||
                assemblyName.Name.EqualsNoCase(CommonStrings.ZalbevanServiceAssemblyName) ||
                assemblyName.Name.EqualsNoCase(CommonStrings.BelraNixAssemblyName))
            {
                return LoadDefault(assemblyName);
            }
            if (this.TryResolveAssemblyToPath(assemblyName, out var filePath))
            {
                // If the file found cannot be loaded, null comes back and is traced with an empty
                // name.
                var assembly = this.LoadAssembly(filePath);
                Tracer.Trace($"Loaded the dependency {assembly?.FullName} from {filePath}");
                return assembly;
            }
            return LoadDefault(assemblyName);
        }
        catch (Exception e)
        {
            Tracer.Error(e, $"Failed to load assembly {assemblyName}");
        }
        return null;

        // Satellite ".resources" assemblies return null without a lookup. If loading by name
        // fails, the helper tries "<Name>.dll" combined with the executing assembly's GetFilePath
        // value. An exception from that second attempt reaches Load's catch.
        Assembly LoadDefault(AssemblyName assemblyName)
        {
            try
            {
                if (assemblyName.Name.EndsWithNoCase(".resources"))
                {
                    return null;
                }
                var defaultAssembly = Default.LoadFromAssemblyName(assemblyName);
                Tracer.Trace($"Loaded {defaultAssembly?.FullName} from {defaultAssembly.GetFilePathName()}");
                return defaultAssembly;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to load the assembly {assemblyName} from the default context");
                var dependencyPath = Path.Combine(Assembly.GetExecutingAssembly().GetFilePath(), $"{assemblyName.Name}.dll");
                var dependency = Default.LoadFromAssemblyPath(dependencyPath);
                Tracer.Trace($"Loaded {dependency?.FullName} from {dependency.GetFilePathName()}");
                return dependency;
            }
        }
    }

    /// <summary>
    /// For a dependency "Foo", the search looks for "Foo.dll" and then "Foo.exe", and the first
    /// file found wins.
    /// </summary>
    private Boolean TryResolveAssemblyToPath(AssemblyName assemblyName, out String filePath)
    {
        var fileName = assemblyName.Name + ".dll";
        if (this.TryFindLibrary(fileName, out filePath))
        {
            return true;
        }
        fileName = assemblyName.Name + ".exe";
        return this.TryFindLibrary(fileName, out filePath);
    }

    /// <summary>
    /// Returns nint.Zero when the library is not found or loading throws, which lets the runtime
    /// fall back to its own probing.
    /// </summary>
    protected override nint LoadUnmanagedDll(String unmanagedDllName)
    {
        var filePath = "";
        try
        {
            Tracer.Trace($"Loading unmanaged library {unmanagedDllName}.");
            if (this.TryResolveUnmanagedDllToPath(unmanagedDllName, out filePath))
            {
                Tracer.Trace($"Loading unmanaged library {filePath}");
                return this.LoadUnmanagedDllFromPath(filePath);
            }
            Tracer.Error($"Unmanaged library {unmanagedDllName} not found");
        }
        catch (Exception e)
        {
            Tracer.Error(e, $"Failed to load unmanaged library {unmanagedDllName}.");
        }
        return nint.Zero;
    }

    /// <summary>
    /// For "foo", the search tries "foo", "foo.dll" and then "foo.dylib". There is no existence
    /// check here, so a missing folder makes EnumerateFiles throw, and LoadUnmanagedDll catches and
    /// logs that.
    /// </summary>
    private Boolean TryResolveUnmanagedDllToPath(String libraryName, out String filePath)
    {
        String FindLibrary(String fileName)
        {
            // Returns the first match in enumeration order, which is not sorted.
            foreach (var file in this.directory.EnumerateFiles(fileName, SearchOption.AllDirectories))
            {
                return file.FullName;
            }
            return null;
        }
        // check for non extended and extended
        filePath = FindLibrary(libraryName) ??
            FindLibrary(libraryName + ".dll") ??
            FindLibrary(libraryName + ".dylib");
        return filePath is { };
    }

    private Boolean TryFindLibrary(String fileName, out String filePath)
    {
        // Refresh is needed so Exists reflects the disk now, not a state cached earlier, because
        // the folder may appear or vanish after construction.
        this.directory.Refresh();
        if (this.directory?.Exists ?? false)
        {
            // Only the first match is used, even if several subfolders hold a file with this name.
            foreach (var file in this.directory.EnumerateFiles(fileName, SearchOption.AllDirectories))
            {
                filePath = file.FullName;
                return true;
            }
        }
        else
        {
            Tracer.Warning($"Failed to find the library in non-existent directory {this.directory?.FullName}");
        }
        filePath = null;
        return false;
    }
}
