/*
 * Launches an external service tool with command-line parameters and reports whether the launch
 * succeeded; RestartService passes "-restart". On Windows it runs a tool file located through
 * Win32Helpers. Elsewhere it targets a plugin directory and adds "-p " before the parameters. A
 * missing path, a failed start or any exception logs an error and returns false.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    public static class ServiceTool
    {
        public static Boolean RestartService() => TryRunServiceTool("-restart");

        public static Boolean TryRunServiceTool(String parameters)
        {
            Boolean result;
            try
            {
                String serviceToolPath = null;
                if (Helpers.IsWindows())
                {
                    serviceToolPath = Win32Helpers.GetZalbevanServiceToolFilePath();
                    if (!File.Exists(serviceToolPath))
                    {
                        Tracer.Error("Service path is null or empty.");
                        return false;
                    }
                }
                else
                {
                    // GetDirectoryName moves up from the binary directory, so the target is a
                    // Plugins folder inside that directory's parent.
                    serviceToolPath = Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()), "Plugins", "LoupediumServicePlugin");
                    // The prefix is added before the existence check, but it has no effect when
                    // that check fails.
                    parameters = "-p " + parameters;
                    if (!Directory.Exists(serviceToolPath))
                    {
                        Tracer.Error("Service path is null or empty.");
                        return false;
                    }
                }
                if (!Helpers.StartProcess(serviceToolPath, parameters, true))
                {
                    Tracer.Error("Failed to start the service process.");
                    return false;
                }
                result = true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to run the service tool.");
                result = false;
            }
            return result;
        }
    }
}
