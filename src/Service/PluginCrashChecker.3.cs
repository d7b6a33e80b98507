/*
 * Tracks plugin assembly load crashes with one marker file per assembly, kept in a crashes folder
 * under the log directory and holding the assembly version. Constructing a checker before a load
 * writes the marker, and disposing it after a successful load deletes it, so a marker that
 * survives means the load never finished. DidPluginCrash reports a crash only when a surviving
 * marker's version equals the assembly's current version, so an updated assembly gets another
 * attempt. FindPluginCrash walks an unhandled exception's stack to the first assembly with a
 * concrete plugin class, saves the exception text and writes the same marker. The constructor and
 * DidPluginCrash both skip system plugins.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    public sealed class PluginCrashChecker : IDisposable
    {
        /// <summary>
        /// Marker path; it stays null when the constructor returned early for a system plugin.
        /// </summary>
        private readonly String _loggerFilePath;

        public PluginCrashChecker(String assemblyFilePath)
        {
            //
            // Skip system plugins
            //

            if (IsSystemPlugin(assemblyFilePath))
            {
                return;
            }

            //
            // Create a file for the plugin's assembly containing its version. The existence of the file indicates
            // that the plugin is loading or has crashed while loading.
            //

            String assemblyVersion = GetAssemblyVersion(assemblyFilePath);
            // The marker is named by the assembly file name only, e.g. Plugins/Foo.dll maps to
            // <log dir>/<crashes dir>/Foo.dll, so assemblies with the same file name in different
            // folders share one marker.
            this._loggerFilePath = GetCrashFilePath(assemblyFilePath);

            IoHelpers.WriteTextFile(this._loggerFilePath, assemblyVersion);
        }

        public void Dispose()
        {
            //
            // Delete the file for the plugin assembly to indicate that the plugin has loaded.
            //

            IoHelpers.DeleteFile(this._loggerFilePath);
        }

        public static Boolean DidPluginCrash(String assemblyFilePath)
        {
            try
            {
                //
                // Skip system plugins
                //

                if (IsSystemPlugin(assemblyFilePath))
                {
                    return false;
                }

                //
                // If a (version) file exists for the plugin assembly, the plugin loading has crashed.
                //

                String crashFilePath = GetCrashFilePath(assemblyFilePath);

                // No marker means the last load either finished, so Dispose removed the marker, or
                // never started.
                if (File.Exists(crashFilePath) == false)
                {
                    return false;
                }

                String crashAssemblyVersion = IoHelpers.ReadTextFile(crashFilePath);

                // An empty marker gives no version to compare, so it is treated as no crash.
                if (String.IsNullOrEmpty(crashAssemblyVersion))
                {
                    return false;
                }

                try
                {
                    String assemblyVersion = GetAssemblyVersion(assemblyFilePath);

                    if (crashAssemblyVersion.EqualsNoCase(assemblyVersion))
                    {
                        Tracer.Warning($"CRITICAL: All attempts to load {Path.GetFileName(assemblyFilePath)}, version '{assemblyVersion}', have crashed in the past.");
                        return true;
                    }

                    Tracer.Trace($"Plugin assembly was updated: {Path.GetFileName(assemblyFilePath)}, version ENCOUNTERED '{crashAssemblyVersion}', version NOW '{assemblyVersion}'.");
                    return false;
                }
                catch (Exception ex)
                {
                    // Failing to read the current assembly's version is reported as a crash.
                    Tracer.Error(ex);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed in an unexpected way. Assume that the plugin did not crash. This may result in the plugin crashing the host if it did crash.", ex);
                return false;
            }
        }

        public static String FindPluginCrash(Exception unhandledException)
        {
            try
            {
                Tracer.Trace("Attempting to find an offending plugin...");

                if (unhandledException == null)
                {
                    Tracer.Warning("CRITICAL: The exception was null.");
                    return null;
                }

                // Frames are scanned from the throw point outward, so the innermost frame whose
                // assembly defines a concrete plugin class is the one blamed.
                StackFrame[] frames = new StackTrace(unhandledException, true).GetFrames();

                if (frames == null)
                {
                    Tracer.Warning("CRITICAL: Failed to find stack frames.");
                    return null;
                }

                foreach (StackFrame frame in frames)
                {
                    Assembly assembly = frame.GetMethod()?.Module?.Assembly;

                    if (assembly == null)
                    {
                        continue;
                    }

                    // GetTypes can throw for an assembly whose types fail to load; that ends up in
                    // the outer catch, which ends the search with null.
                    Type[] types = assembly.GetTypes();

                    for (Int32 i = 0; i < types.Length; i++)
                    {
                        Type type = types[i];

                        if (type.IsClass == false || type.IsAbstract == true || type.IsInterface == true)
                        {
                            continue;
                        }

                        // The check is made against the plugin base class's full name string.
                        if (type.IsInheritedFrom(ServiceStrings.PluginClassFullName) == false)
                        {
                            continue;
                        }

                        //
                        // Found a plugin
                        //

                        String pluginName = assembly.GetName().Name;

                        String pluginCrashFilePath = assembly.GetFilePathName();

                        if (pluginCrashFilePath == null)
                        {
                            Tracer.Error($"Plugin \"{pluginName}\" crashed and the assembly file path was null.");
                        }
                        else
                        {
                            String dateTime = Tracer.GetDateTime();

                            String assemblyVersion = assembly.GetName().Version.ToString();

                            // The report name joins timestamp, assembly name and version, e.g.
                            // '<time> - Foo 1.2.0.0.txt', and the report sits in the same crashes
                            // folder as the markers.
                            String exceptionFilePath = GetFilePath($"{dateTime} - {pluginName} {assemblyVersion}.txt");
                            IoHelpers.WriteTextFile(exceptionFilePath, unhandledException.ToString());

                            //
                            // Log the assembly's version. This is used to help determine whether the plugin has ever crashed.
                            //

                            IoHelpers.WriteTextFile(GetCrashFilePath(pluginCrashFilePath), assemblyVersion);
                        }

                        // The name is returned even when the file path was null, so the caller
                        // still learns which plugin crashed; only the report and marker are
                        // skipped.
                        return pluginName;
                    }
                }

                Tracer.Error("Failed to find the offending plugin.");
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed in an unexpected way. This may result in the plugin crashing the host if it did crash.", ex);
            }

            return null;
        }

        /// <summary>
        /// Removes a plugin's marker so DidPluginCrash no longer reports it; the result is whatever
        /// IoHelpers.DeleteFile returns.
        /// </summary>
        public static Boolean DeleteCrashReports(String assemblyFilePath)
        {
            if (String.IsNullOrEmpty(assemblyFilePath))
            {
                return false;
            }

            return IoHelpers.DeleteFile(GetCrashFilePath(assemblyFilePath));
        }

        private static String GetFilePath(String fileName)
        {
            // Every crash file, markers and reports alike, lives in the crashes subdirectory of
            // the tracer's log directory.
            return Path.Combine(Tracer.GetLogFileDirectory(), ServiceStrings.CrashesDirectoryName, fileName);
        }

        private static String GetCrashFilePath(String assemblyFilePath)
        {
            return GetFilePath(Path.GetFileName(assemblyFilePath));
        }

        private static String GetAssemblyVersion(String assemblyFilePath)
        {
            return AssemblyName.GetAssemblyName(assemblyFilePath).Version.ToString();
        }

        private static Boolean IsSystemPlugin(String assemblyFilePath)
        {
            return ServiceStrings.IsSystemPluginFileName(Path.GetFileName(assemblyFilePath));
        }
    }
}
