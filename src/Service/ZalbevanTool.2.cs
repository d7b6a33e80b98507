namespace Zalbevan.Service
{
    using System;

    public static class ZalbevanTool
    {
        public static Boolean IsServiceRunning() => NativeApiExtensions.IsZalbevanRunning(NativeApiNoGui.NativeMethods);

        /// <summary>
        /// The process check runs first, so the control bus is never queried when nothing is
        /// running.
        /// </summary>
        public static Boolean IsServiceReady()
        {
            if (IsServiceRunning())
            {
                return ControlBusClient.IsServiceStarted();
            }

            return false;
        }

        /// <summary>
        /// If the service already runs, this returns true and the parameters are ignored.
        /// </summary>
        public static Boolean StartService(String parameters = "")
        {
            if (IsServiceRunning())
            {
                Tracer.Trace("Zalbevan service already running");
                return true;
            }
            if (Helpers.IsWindows())
            {
                return Win32Helpers.StartZalbevanExecutable(Win32Helpers.GetZalbevanServiceFileName(), parameters);
            }

            var commandLine = $"mac://{CommonStrings.ZalbevanBundleIdentifier}";

            if (!parameters.IsNullOrEmpty())
            {
                commandLine += $" --args {parameters}";
            }

            // Any nonzero result from ShellExecute counts as failure.
            if (NativeApiNoGui.NativeMethods.ShellExecute(commandLine, out _, out var exception) != 0)
            {
                Tracer.Warning($"{nameof(NativeApiNoGui.NativeMethods.ShellExecute)} failed for " +
                               $"{CommonStrings.ZalbevanBundleIdentifier} with {exception}");
                return false;
            }

            Tracer.Trace("Zalbevan service started");
            return true;
        }

        /// <summary>
        /// Polls every 105 ms, and the poll count is the timeout divided by 105 with integer
        /// division, at least 1. The default 120000 gives 1142 polls, about 120 s plus the time
        /// each check takes, and a timeout of 50 still gives one poll.
        /// </summary>
        public static Boolean WaitForServiceToStart(Int32 timeoutInMilliseconds = 120000)
        {
            Tracer.Trace("Wait for Zalbevan service to start");
            for (var i = 0; i < Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 105)); i++)
            {
                if (IsServiceReady())
                {
                    Tracer.Trace("Zalbevan service started");
                    return true;
                }
                Tracer.Trace("Zalbevan service not ready");
                Helpers.Sleep(105);
            }
            Tracer.Error($"Zalbevan service failed to start within timeout " +
                         $"{timeoutInMilliseconds} milliseconds");
            return false;
        }

        /// <summary>
        /// When nothing is running, this returns true and sends nothing.
        /// </summary>
        public static Boolean StopService()
        {
            if (IsServiceRunning())
            {
                return ControlBusClient.StopService();
            }
            return true;
        }

        /// <summary>
        /// Uses the same 105 ms polling; the default 60000 gives 571 polls.
        /// </summary>
        public static Boolean WaitForServiceToStop(Int32 timeoutInMilliseconds = 60000)
        {
            Tracer.Trace("Wait for Zalbevan service to stop");
            for (var i = 0; i < Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 105)); i++)
            {
                if (!IsServiceRunning())
                {
                    Tracer.Trace("Zalbevan service stopped");
                    return true;
                }
                Tracer.Trace("Zalbevan service is running");
                Helpers.Sleep(105);
            }
            Tracer.Error($"Zalbevan service failed to stop within timeout {timeoutInMilliseconds} milliseconds");
            return false;
        }

        public static Boolean RestartService()
        {
            if (StopService())
            {
                // Waits up to the default stop timeout. If the service is still running after
                // that, restart returns false and start is never attempted.
                if (WaitForServiceToStop())
                {
                    // Start is called with no parameters.
                    return StartService();
                }
            }
            return false;
        }
    }
}
