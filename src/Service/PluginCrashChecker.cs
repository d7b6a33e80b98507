/*
 * Detects plugins that crashed in an earlier run by leaving a marker file while plugin code runs.
 * The constructor writes the plugin assembly's version to <log directory>/Crash/<assembly file
 * name>, and Dispose deletes it, so a marker that survives means the process died in between.
 * DidPluginCrash compares a surviving marker with the current version. FindPluginCrash writes a
 * marker and a dated report from an unhandled exception, and DeleteCrashReports clears the marker.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    public sealed class PluginCrashChecker : IDisposable
    {
        private readonly String _crashFilePath;

        public PluginCrashChecker(String assemblyFilePath)
        {
            // System plugins get no marker, and _crashFilePath stays null.
            if (IsSystemPlugin(assemblyFilePath))
            {
                return;
            }
            var assemblyVersion = GetAssemblyVersion(assemblyFilePath);
            this._crashFilePath = GetCrashFilePath(assemblyFilePath);
            IoHelpers.WriteTextFile(this._crashFilePath, assemblyVersion);
        }

        public void Dispose() => IoHelpers.DeleteFile(this._crashFilePath);

        /// <summary>
        /// Returns true only when the marker holds the same version, compared without case, as the
        /// assembly now on disk, so installing a new version clears the flag; a missing or empty
        /// marker or a system plugin gives false.
        /// </summary>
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
                var crashedVersion = IoHelpers.ReadTextFile(crashFilePath);
                if (String.IsNullOrEmpty(crashedVersion))
                {
                    return false;
                }
                try
                {
                    var assemblyVersion = GetAssemblyVersion(assemblyFilePath);
                    if (crashedVersion.EqualsNoCase(assemblyVersion))
                    {
                        Tracer.Warning($"File {Path.GetFileName(assemblyFilePath)} MISMATCH Crash {crashedVersion} Assembly {assemblyVersion}");

                        return true;
                    }
                    Tracer.Trace($"File {Path.GetFileName(assemblyFilePath)} MATCH Crash {crashedVersion} Assembly {assemblyVersion}");

                    return false;
                }
                catch (Exception ex)
                {
                    // A marker exists but the current version can't be read, so the plugin is
                    // treated as crashed.
                    Tracer.Error(ex, "DidPluginCrash Failed to get version");

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures before the version check, such as reading the marker, report no crash.
                Tracer.Error(ex, "DidPluginCrash Failed");

                return false;
            }
        }

        public static String FindPluginCrash(Exception unhandledException)
        {
            try
            {
                Tracer.Trace("Finding crash");
                if (unhandledException == null)
                {
                    Tracer.Warning("Missing exception");

                    return null;
                }
                // Frames run from where the exception was thrown outward, so the first plugin
                // assembly found is the one nearest the throw point.
                var frames = new StackTrace(unhandledException, true).GetFrames();
                if (frames == null)
                {
                    Tracer.Warning("Missing stack trace frames");

                    return null;
                }
                foreach (var stackFrame in frames)
                {
                    var assembly = stackFrame.GetMethod()?.Module.Assembly;
                    if (assembly == null)
                    {
                        continue;
                    }
                    // An assembly counts as a plugin when it holds a concrete class that
                    // IsInheritedFrom accepts for "Plugin"; an exception from GetTypes ends the
                    // whole search with null.
                    foreach (var type in assembly.GetTypes())
                    {
                        if (!type.IsClass || type.IsAbstract || type.IsInterface || !type.IsInheritedFrom("Plugin"))
                        {
                            continue;
                        }
                        var name = assembly.GetName().Name;
                        var filePathName = assembly.GetFilePathName();
                        if (filePathName == null)
                        {
                            Tracer.Error("Failed to get Assembly: " + name + " File Path");
                        }
                        else
                        {
                            var dateTime = Tracer.GetDateTime();
                            var assemblyVersion = assembly.GetName().Version.ToString();
                            // The dated report keeps the full exception text, and the marker gets
                            // the version so DidPluginCrash flags this build on the next start.
                            IoHelpers.WriteTextFile(GetFilePath($"{name}_{dateTime}_Assembly_{assemblyVersion}.crash"), unhandledException.ToString());
                            IoHelpers.WriteTextFile(GetCrashFilePath(filePathName), assemblyVersion);
                        }

                        // The name is returned even when the file path is missing and nothing was
                        // written.
                        return name;
                    }
                }
                Tracer.Error("Failed to find crashed assembly");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "FindPluginCrash Failed");
            }

            return null;
        }

        /// <summary>
        /// A null or empty path counts as done; only the marker is deleted, not the dated reports.
        /// </summary>
        public static Boolean DeleteCrashReports(String assemblyFilePath)
        {
            if (String.IsNullOrEmpty(assemblyFilePath))
            {
                return true;
            }
            return IoHelpers.DeleteFile(GetCrashFilePath(assemblyFilePath));
        }

        private static String GetFilePath(String fileName) => Path.Combine(Tracer.GetLogFileDirectory(), "Crash", fileName);

        /// <summary>
        /// Markers are keyed by file name alone, so "/a/Foo.dll" and "/b/Foo.dll" share "&lt;log
        /// directory&gt;/Crash/Foo.dll".
        /// </summary>
        private static String GetCrashFilePath(String assemblyFilePath) => GetFilePath(Path.GetFileName(assemblyFilePath));

        private static String GetAssemblyVersion(String assemblyFilePath) => AssemblyName.GetAssemblyName(assemblyFilePath).Version.ToString();

        private static Boolean IsSystemPlugin(String assemblyFilePath) => ServiceStrings.IsSystemPluginFileName(Path.GetFileName(assemblyFilePath));
    }
}
