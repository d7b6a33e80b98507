/*
 * Keeps crash markers in a "CrashReports" folder under the log directory, one per plugin file
 * name, each holding the plugin's assembly version. A checker writes the marker when it is built
 * and deletes it on Dispose, so a marker that outlives its scope means the checker was never
 * disposed. FindPluginCrash also writes a marker, plus a timestamped report, when an unhandled
 * exception is traced to a plugin. DidPluginCrash reports a crash only while the marker's version
 * matches the current file, so an updated plugin starts clean. System plugins are skipped by the
 * constructor and by DidPluginCrash.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Loader;

    public sealed class PluginCrashChecker : IDisposable
    {
        /// <summary>
        /// Stays null for system plugins, and Dispose still passes it to DeleteFile.
        /// </summary>
        private readonly String crashFilePath;

        public PluginCrashChecker(String assemblyFilePath)
        {
            if (IsSystemPlugin(assemblyFilePath))
            {
                return;
            }
            // The version is read first, so an unreadable file makes the constructor throw before
            // any marker is written.
            var assemblyVersion = GetAssemblyVersion(assemblyFilePath);
            this.crashFilePath = GetCrashFilePath(assemblyFilePath);
            IoHelpers.WriteTextFile(this.crashFilePath, assemblyVersion);
        }

        public void Dispose() => IoHelpers.DeleteFile(this.crashFilePath);

        public static Boolean DidPluginCrash(String assemblyFilePath)
        {
            try
            {
                if (IsSystemPlugin(assemblyFilePath))
                {
                    return false;
                }
                var crashFilePath = GetCrashFilePath(assemblyFilePath);
                if (!File.Exists(crashFilePath))
                {
                    return false;
                }
                var savedVersionString = IoHelpers.ReadTextFile(crashFilePath);
                if (String.IsNullOrEmpty(savedVersionString))
                {
                    return false;
                }
                try
                {
                    var assemblyVersion = GetAssemblyVersion(assemblyFilePath);
                    // Versions are compared as strings, ignoring case.
                    if (!savedVersionString.EqualsNoCase(assemblyVersion))
                    {
                        Tracer.Trace($"Plugin {Path.GetFileName(assemblyFilePath)} updated from " +
                                     $"version {savedVersionString} to {assemblyVersion}");
                        return false;
                    }
                    Tracer.Warning($"Plugin {Path.GetFileName(assemblyFilePath)} version " +
                                   $"{savedVersionString} has crash reports");
                    return true;
                }
                catch (Exception e)
                {
                    Tracer.Error(e, "GetAssemblyVersion failed");
                    return true;
                }
            }
            catch (Exception e)
            {
                Tracer.Error("PluginDllCrashed failed", e);
            }
            return false;
        }

        /// <summary>
        /// Returns the simple name of the blamed plugin assembly, or null if no frame leads to one.
        /// </summary>
        public static String FindPluginCrash(Exception unhandledException)
        {
            try
            {
                Tracer.Trace("Find plugin crash");
                if (unhandledException is null)
                {
                    Tracer.Warning("Unhandled exception object was null");
                    return null;
                }
                // Frames are scanned from the throwing frame outward. The first assembly that
                // contains a concrete class inheriting Zalbevan.Plugin is blamed.
                var frames = new System.Diagnostics.StackTrace(unhandledException, true).GetFrames();
                if (frames is null)
                {
                    Tracer.Warning("GetFrames failed");
                    return null;
                }
                foreach (var frame in frames)
                {
                    // Frames with no method or module are skipped.
                    var assembly = frame.GetMethod()?.Module?.Assembly;
                    if (assembly is null)
                    {
                        continue;
                    }
                    // If GetTypes throws, the outer catch ends the whole search with null instead
                    // of moving on to the next frame.
                    var types = assembly.GetTypes();
                    foreach (var type in types)
                    {
                        if (!type.IsClass || type.IsAbstract || type.IsInterface ||
                            !type.IsInheritedFrom("Zalbevan.Plugin"))
                        {
                            continue;
                        }
                        var name = assembly.GetName().Name;
                        Tracer.Error($"A plugin named {name} threw an unhandled exception");
                        var filePath = assembly.GetFilePathName();
                        // Files are written only when this assembly's path is known, but the name
                        // is returned either way.
                        if (filePath is { })
                        {
                            var dateTime = Tracer.GetDateTime();
                            var version = assembly.GetName().Version.ToString();
                            // The report is named like "<dateTime>_MyPlugin_1.0.0.0.txt" and holds
                            // the full exception text. The marker gets the same version, so
                            // DidPluginCrash returns true until the plugin's version changes.
                            IoHelpers.WriteTextFile(GetFilePath($"{dateTime}_{name}_{version}.txt"), unhandledException.ToString());
                            IoHelpers.WriteTextFile(GetCrashFilePath(filePath), version);
                        }
                        return name;
                    }
                }
                Tracer.Error("The unhandled exception was not thrown by plugin code");
            }
            catch (Exception e)
            {
                Tracer.Error("AddPluginCrashReport failed", e);
            }
            return null;
        }

        /// <summary>
        /// A null or empty path returns true with nothing deleted; otherwise the result is
        /// DeleteFile's.
        /// </summary>
        public static Boolean DeleteCrashReports(String assemblyFilePath)
        {
            if (String.IsNullOrEmpty(assemblyFilePath))
            {
                return true;
            }
            var crashFilePath = GetCrashFilePath(assemblyFilePath);
            return IoHelpers.DeleteFile(crashFilePath);
        }

        private static String GetFilePath(String fileName) => Path.Combine(Tracer.GetLogFileDirectory(),"CrashReports", fileName);
        /// <summary>
        /// The marker is keyed only by file name, so "C:\a\P.dll" maps to "&lt;log
        /// dir&gt;/CrashReports/P.dll", and same-named files in different folders share one marker.
        /// </summary>
        private static String GetCrashFilePath(String assemblyFilePath) => GetFilePath(Path.GetFileName(assemblyFilePath));
        private static String GetAssemblyVersion(String assemblyFilePath) => AssemblyName.GetAssemblyName(assemblyFilePath).Version.ToString();
        private static Boolean IsSystemPlugin(String assemblyFilePath) => ServiceStrings.IsSystemPluginFileName(Path.GetFileName(assemblyFilePath));
    }
}
