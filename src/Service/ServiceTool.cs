/*
 * Drives the background service by launching its command-line tool with a parameter string, for
 * example RESTART. On Windows the tool is an executable whose path comes from Win32Helpers;
 * elsewhere it is a bundle directory next to the binary directory, and it is called with a
 * --bundle prefix. Every failure path logs an error and returns false.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Zalbevan.Service
{
    public static class ServiceTool
    {
        public static bool RestartService() => ServiceTool.TryRunServiceTool("RESTART");

        public static bool TryRunServiceTool(string parameters)
        {
            try
            {
                string serviceToolPath = null;

                if (Helpers.IsWindows())
                {
                    serviceToolPath = Win32Helpers.GetZalbevanServiceToolFilePath();
                    if (!File.Exists(serviceToolPath))
                    {
                        Tracer.Error("ServiceTool doesn't exist at path!");
                        return false;
                    }
                }
                else
                {
                    // GetDirectoryName gives the parent of the binary directory, so the bundle is
                    // looked for in that parent's LPTools folder.
                    var binParentDir = Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory());
                    serviceToolPath = Path.Combine(binParentDir, "LPTools", "LPToolsCLI.bundle");
                    if (!Directory.Exists(serviceToolPath))
                    {
                        Tracer.Error("ServiceTool doesn't exist at path!");
                        return false;
                    }
                    parameters = "--bundle " + parameters;
                }

                if (!Helpers.StartProcess(serviceToolPath, parameters, true))
                {
                    Tracer.Error("ServiceTool Process Start Failed! " + serviceToolPath);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the path lookup or the launch become false, so callers only ever
                // receive a bool.
                Tracer.Error(ex, "Failed to execute ServiceTool!");
                return false;
            }
        }
    }
}
