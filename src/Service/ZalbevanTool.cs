/*
 * Starts, stops and restarts the background service and polls until it reaches the wanted state.
 * The service counts as ready only when both the native process check and the control bus agree.
 * Callers start or stop the service and then call the matching wait method. RestartService runs
 * stop, wait and start in that order.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Zalbevan.NativeApiNoGuiDotNet;

    [ExcludeFromCodeCoverage]
    public static class ZalbevanTool
    {
        public static Boolean IsServiceRunning() => 
                                                NativeApiNoGui.NativeMethods.IsZalbevanRunning();

        /// <summary>
        /// The control bus is queried only when the process is running; otherwise the result is
        /// false at once.
        /// </summary>
        public static Boolean IsServiceReady() => 
                                               ZalbevanTool.IsServiceRunning() ? ControlBusClient.IsServiceStarted() : false;

        /// <summary>
        /// Returns true without launching anything when the process already runs. Off Windows,
        /// parameters "x" produce the arguments "-b &lt;bundle identifier&gt; --args x".
        /// </summary>
        public static Boolean StartService(String parameters = "")
        {
            if (ZalbevanTool.IsServiceRunning())
            {
                Tracer.Trace("Zalbevan service is already running");

                return true;
            }
            if (Helpers.IsWindows())
            {
                return Win32Helpers.StartZalbevanExecutable(Win32Helpers.GetZalbevanServiceFileName(), parameters);
            }
            var arguments = "-b " + CommonStrings.ZalbevanBundleIdentifier;
            if (!parameters.IsNullOrEmpty())
            {
                arguments = arguments + " --args " + parameters;
            }
            // A nonzero return from ShellExecute counts as failure, and the error number from the
            // second out value is logged.
            if (NativeApiNoGui.NativeMethods.ShellExecute(arguments, out _, out var errorNumber) != 0)
            {
                Tracer.Warning("Failed to open " + CommonStrings.ZalbevanBundleIdentifier + ". Error: " + errorNumber + ". Arguments: " + arguments);

                return false;
            }
            Tracer.Trace("Bundle opened successfully");

            return true;
        }

        public static Boolean WaitForServiceToStart(Int32 timeoutInMilliseconds = 120000)
        {
            Tracer.Trace("Waiting for service to start");
            // Polls every 105 ms: the default 120000 ms gives 120000 / 105 = 1142 checks, and
            // Math.Max keeps at least one check for timeouts under 105 ms.
            for (var index = 0; index < Math.Max(1, timeoutInMilliseconds / 105); index += 1)
            {
                if (ZalbevanTool.IsServiceReady())
                {
                    Tracer.Trace("Service started successfully");

                    return true;
                }
                Tracer.Trace("Service not ready");
                Helpers.Sleep(105);
            }
            Tracer.Error($"Service failed to start in {timeoutInMilliseconds} ms");

            return false;
        }

        /// <summary>
        /// Returns true when nothing runs; otherwise it only asks for the stop, so callers wait
        /// with WaitForServiceToStop.
        /// </summary>
        public static Boolean StopService() => 
                                            ZalbevanTool.IsServiceRunning() ? ControlBusClient.StopService() : true;

        public static Boolean WaitForServiceToStop(Int32 timeoutInMilliseconds = 60000)
        {
            Tracer.Trace("Waiting for service to stop");
            for (var index = 0; index < Math.Max(1, timeoutInMilliseconds / 105); index += 1)
            {
                if (!ZalbevanTool.IsServiceRunning())
                {
                    Tracer.Trace("Service stopped");

                    return true;
                }
                Tracer.Trace("Service is still running");
                Helpers.Sleep(105);
            }
            Tracer.Error($"Service failed to stop in {timeoutInMilliseconds} ms");

            return false;
        }

        public static Boolean RestartService()
        {
            // StartService runs only after the stop request and the wait for the stop succeed.
            if (!ZalbevanTool.StopService() || !ZalbevanTool.WaitForServiceToStop())
            {
                return false;
            }

            return ZalbevanTool.StartService();
        }
    }
}
