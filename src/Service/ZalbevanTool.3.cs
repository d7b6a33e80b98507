namespace Zalbevan.Service
{
    using System;

    public static class ZalbevanTool
    {
        #region Service lifecycle

        /// <summary>
        /// Checks whether Zalbevan is running.
        /// </summary>
        /// <returns>True if Zalbevan is running.</returns>
        public static bool IsServiceRunning()
            => NativeApiExtensions.IsZalbevanRunning(NativeApiNoGui.NativeMethods);

        /// <summary>
        /// Checks whether Zalbevan is running and the ControlBus channel is ready.
        /// </summary>
        /// <returns>True if Zalbevan is running and the ControlBus channel is ready.</returns>
        public static bool IsServiceReady()
            => IsServiceRunning() && ControlBusClient.IsServiceStarted();

        /// <summary>
        /// Launches the Zalbevan service. Does not wait for startup to complete.
        /// </summary>
        /// <returns>True if startup succeeded, false if it failed.</returns>
        public static bool StartService(String parameters = "")
        {
            // A running service counts as success even if it is not ready yet, and the new
            // parameters are not applied to it.
            if (ZalbevanTool.IsServiceRunning())
            {
                Tracer.Trace("The Zalbevan service is already running.");
                return true;
            }

            if (Helpers.IsWindows())
            {
                return Win32Helpers.StartZalbevanExecutable(Win32Helpers.GetZalbevanServiceFileName(), parameters);
            }

            // Outside Windows the service is launched by bundle identifier through "open -b".
            // Anything after "--args" is handed to the app as its arguments.
            var execString = "open -b " + CommonStrings.ZalbevanBundleIdentifier;
            if (!parameters.IsNullOrEmpty())
            {
                execString += " --args " + parameters;
            }

            // A nonzero exit code from the shell command counts as failure. Only the error text is
            // logged, and the output is ignored.
            if (NativeApiNoGui.NativeMethods.ShellExecute(execString, out var output, out var error) != 0)
            {
                Tracer.Warning($"Failed to start the Zalbevan service via {CommonStrings.ZalbevanBundleIdentifier}. Result: {error}");
                return false;
            }

            Tracer.Trace("The Zalbevan service is starting.");
            return true;
        }

        /// <summary>
        /// Waits for the Zalbevan service to become ready (running and ControlBus channel open).
        /// </summary>
        /// <param name="timeoutInMilliseconds">The time period in milliseconds to wait for startup.</param>
        /// <returns>True if startup completed within the specified period.</returns>
        public static Boolean WaitForServiceToStart(Int32 timeoutInMilliseconds = 120000)
        {
            Tracer.Trace($"Waiting for the Zalbevan service to become ready.");

            // Polls every 83 ms, so the attempt count is the timeout divided by 83 with integer
            // division. The default 120000 gives 1445 attempts, about 120 s of sleep plus the time
            // of each check. Math.Max keeps at least one check when the timeout is under 83 or is
            // zero or negative.
            for (var i = 0; i < Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 83)) /*83 -> attempt count*/; i++)
            {
                if (ZalbevanTool.IsServiceReady())
                {
                    Tracer.Trace($"The Zalbevan service is ready.");
                    return true;
                }

                Tracer.Trace($"Retrying to connect to the Zalbevan service ({i + 1})");
                Helpers.Sleep(83);
            }

            Tracer.Error($"Failed to connect to the Zalbevan service within {timeoutInMilliseconds} ms.");
            return false;
        }

        /// <summary>
        /// Stops the Zalbevan service if it is running.
        /// </summary>
        /// <returns>True if the service is no longer running after the operation.</returns>
        public static Boolean StopService()
            => IsServiceRunning() ? ControlBusClient.StopService() : true;

        /// <summary>
        /// Waits for the Zalbevan service to stop.
        /// </summary>
        /// <param name="timeoutInMilliseconds">Time in milliseconds to wait.</param>
        /// <returns>True if the service was not running within the given time period.</returns>
        public static Boolean WaitForServiceToStop(Int32 timeoutInMilliseconds = 60000)
        {
            Tracer.Trace($"Waiting for the Zalbevan service to stop.");

            // Same polling as the start wait: the default 60000 gives 722 checks 83 ms apart. A
            // timeout under 83 still gets one check.
            for (var i = 0; i < Math.Max(1, Convert.ToInt32(timeoutInMilliseconds / 83)) /*83 -> attempt count*/; i++)
            {
                if (!ZalbevanTool.IsServiceRunning())
                {
                    Tracer.Trace($"The Zalbevan service has stopped.");
                    return true;
                }

                Tracer.Trace($"Checking whether Zalbevan is still running ({i + 1})");
                Helpers.Sleep(83);
            }

            Tracer.Error($"The Zalbevan service did not stop within {timeoutInMilliseconds} ms.");
            return false;
        }

        /// <summary>
        /// Restarts the Zalbevan service.
        /// </summary>
        /// <returns>True if the service was restarted.</returns>
        public static Boolean RestartService()
        {
            // The wait uses the default stop timeout. If the service is still running when it
            // expires, the restart reports false and StartService is never called.
            if (ZalbevanTool.StopService() && ZalbevanTool.WaitForServiceToStop())
            {
                // StartService does not wait for readiness, so true here means only that the
                // launch was issued. Callers that need the ControlBus channel must call
                // WaitForServiceToStart afterwards.
                return ZalbevanTool.StartService();
            }

            return false;
        }

        #endregion  
    }
}
