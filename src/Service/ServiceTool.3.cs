/*
 * Finds the service tool for the current platform and starts it with the given arguments. It
 * returns true only when the process starts, and any failure is traced.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    public static class ServiceTool
    {
        /// <summary>
        /// Passes "-restart" as the tool's arguments, and the result is whether the tool could be
        /// started.
        /// </summary>
        public static bool RestartService() => ServiceTool.TryRunServiceTool("-restart");

        public static Boolean TryRunServiceTool(String parameters)
        {
            try
            {
                String filePath;

                if (Helpers.IsWindows())
                {
                    filePath = Win32Helpers.GetZalbevanServiceToolFilePath();

                    if (!File.Exists(filePath))
                    {
                        Tracer.Error("Failed to find the service tool.");

                        return false;
                    }
                }
                else
                {
                    // On non-Windows the tool sits in Tools/FanTool under the parent of the binary
                    // directory. The path must exist as a directory.
                    var parentDirectory = Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory());

                    filePath = Path.Combine(parentDirectory, "Tools", "FanTool");

                    // "--noservice" always goes before the caller's arguments on this branch.
                    parameters = $"--noservice {parameters}";

                    if (!Directory.Exists(filePath))
                    {
                        Tracer.Error("Failed to find the service tool.");

                        return false;
                    }
                }

                if (Helpers.StartProcess(filePath, parameters, true))
                {
                    return true;
                }

                Tracer.Error("Failed to start the service tool.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ServiceTool.TryRunServiceTool");
            }

            return false;
        }
    }
}
