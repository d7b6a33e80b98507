/*
 * Launches a helper executable on a long-running background task and shuts it down again. The
 * helper is identified only by its file name without extension, so every process with that name on
 * the machine is closed before a start and after a stop. Start and Stop coordinate with the
 * running task through manual-reset events and the KeepRunning flag. Stop waits at most two
 * seconds for an acknowledgement before it falls back to killing processes by name. Non-empty
 * output and error lines are forwarded through the runner's own events, and on macOS the runner
 * stops itself when the default assembly load context unloads.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.Loader;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class ChildProcessRunner
    {
        /// <summary>
        /// Non-null exactly while IsRunning reports true; Start refuses to launch a second process
        /// while it is set, and Start itself never assigns it.
        /// </summary>
        private Process _process;

        private string _processName;

        /// <summary>
        /// 1 from an accepted Start until its background task returns, so that Start and Stop see
        /// a launch that has not assigned the process object yet.
        /// </summary>
        private Int32 _launchPending;

        /// <summary>
        /// Volatile because ProcessId may read it from threads other than the one that runs the
        /// process; -1 means no process id is known.
        /// </summary>
        private volatile Int32 _processId = -1;

        /// <summary>
        /// Manual-reset events stay signaled until Reset is called, so a waiter also sees a Set
        /// that happened before it began waiting.
        /// </summary>
        private readonly ManualResetEvent _stopRequestedEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _runEndedEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _processExitedEvent = new ManualResetEvent(false);

        private Boolean _keepRunning = true;

        private Boolean _adminRightsRequired;

        public Boolean IsRunning => this._process != null;

        public Int32 ProcessId => this._processId;

        public Boolean KeepRunning
        {
            get => this._keepRunning;
            set => this._keepRunning = value;
        }

        public Boolean AdminRightsRequired
        {
            get => this._adminRightsRequired;
            set => this._adminRightsRequired = value;
        }

        public event EventHandler<DataReceivedEventArgs> OutputDataReceived;

        public event EventHandler<DataReceivedEventArgs> ErrorDataReceived;

        public event EventHandler<ChildProcessRunnerStartCompletedEventArgs> ProcessStartCompleted;

        public void Start(String processFilePath,
                          String arguments = null,
                          ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal,
                          IDictionary<String, String> environmentVariables = null,
                          ChildProcessRunnerFlags flags = ChildProcessRunnerFlags.None)
        {
            // Cleared by Stop and set again on every call here, even when the call is rejected
            // just below.
            this.KeepRunning = true;

            this._stopRequestedEvent.Reset();

            // While a process object is held or a launch is pending, nothing is launched; listeners
            // get ProcessStartCompleted with cancelledByUser false and the earlier process name
            // rather than one taken from this path.
            if (this.IsRunning || Interlocked.CompareExchange(ref this._launchPending, 1, 0) != 0)
            {
                Tracer.Warning("Child process already running.");

                this.ProcessStartCompleted?.Invoke(this, new ChildProcessRunnerStartCompletedEventArgs(this._processName, processFilePath, false));
                return;
            }

            // Only the bare name is kept: a path ending in tool.exe gives tool, which is the form
            // Process.GetProcessesByName matches.
            this._processName = Path.GetFileNameWithoutExtension(processFilePath);

            // Kill previously running child processes with the same name (in case there were more than one left somehow)
            this.StopAllProcesses();

            // On macOS, Stop is hooked to the default load context's Unloading event so the child
            // is shut down with the host; Stop removes the handler again.
            if (Helpers.IsMacintosh())
            {
                AssemblyLoadContext.Default.Unloading += this.OnAssemblyLoadContextUnloading;
            }

            // Start returns before the process exists, so IsRunning can still be false right after
            // it.
            Helpers.StartNewTask(() => {
                Tracer.Trace($"Running child process \"{this._processName}\"...");
                try
                {
                    this.RunProcess(processFilePath, arguments, windowStyle, environmentVariables, flags);
                }
                finally
                {
                    Interlocked.Exchange(ref this._launchPending, 0);
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            // With no process object held and no launch pending, nothing runs, not even the
            // name-based cleanup.
            if (!this.IsRunning && Volatile.Read(ref this._launchPending) == 0)
            {
                Tracer.Warning("Child process is not running.");
                return;
            }

            // Just to be sure
            this.KeepRunning = false;

            // Reset before the signal below so that the wait only succeeds on a run end
            // signaled after this point, not one left over from the start.
            this._runEndedEvent.Reset();

            Tracer.Trace($"Stopping child process with PID {this.ProcessId} \"{this._processName}\"...");

            // Releases any thread blocked on the stop event so it is not left waiting while the
            // stop proceeds.
            this._stopRequestedEvent.Set();

            // Waits at most 2000 ms; the result is only logged and the stop goes on either way.
            var completed = this._runEndedEvent.WaitOne(2000);
            Tracer.Trace($"Child process \"{this._processName}\" stop wait completed: {completed}");

            if (Helpers.IsMacintosh())
            {
                AssemblyLoadContext.Default.Unloading -= this.OnAssemblyLoadContextUnloading;
            }

            // In case the process failed to terminate itself, kill all remaining ones with the same name
            this.StopAllProcesses();
        }

        /// <summary>
        /// Runs on the unloading thread and performs a full Stop, including its wait of up to 2
        /// seconds and the name-based cleanup.
        /// </summary>
        private void OnAssemblyLoadContextUnloading(AssemblyLoadContext obj)
        {
            Tracer.Warning($"Stopping child process \"{this._processName}\" on AssemblyLoadContext.Unloading event...");
            this.Stop();
        }

        private void OnProcessExited(Object obj, EventArgs args)
        {
            try
            {
                // The process object may already be gone when the exit notification arrives; in
                // that case the exited event is not signaled.
                if (this._process == null)
                {
                    Tracer.Warning("Process is null");
                    return;
                }

                Tracer.Trace($"Process exited (PID = {this.ProcessId}): {this._processName}.");
                this._processExitedEvent.Set();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "OnProcessExited");
            }
        }

        private void StopAllProcesses()
        {
            try
            {
                Tracer.Trace($"Stopping all \"{this._processName}\" processes...");

                // Matches every process with this name on the machine, not only those started by
                // this runner.
                var processes = Process.GetProcessesByName(this._processName);
                Tracer.Trace($"{processes.Length} running processes found.");

                // Each process gets up to 2 s after the close-window request before it is killed,
                // so three leftover copies can hold the caller for about 6 s.
                foreach (var process in processes)
                {
                    // A failure on one process is logged and the loop continues with the next.
                    try
                    {
                        Tracer.Trace($"Closing child process with PID {process.Id}...");
                        // Try to close gracefully first
                        process.CloseMainWindow();
                        // Wait un to 2sec
                        process.WaitForExit(2000);
                        // CloseMainWindow has no effect on a process without a main window, so
                        // such a process is killed here unless it exited by itself during the
                        // wait.
                        if (!process.HasExited)
                        {
                            Tracer.Trace($"Killing child process with PID {process.Id}...");
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Failed to kill process with id = {process.Id}");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to kill all \"{this._processName}\" processes.");
            }
        }

        private void SetupOutputRedirection(Boolean redirectOutput, Boolean redirectError)
        {
            // Called with no process object, it does nothing.
            if (this._process is null)
            {
                return;
            }

            try
            {
                if (redirectOutput)
                {
                    // Null and empty lines are dropped; null Data marks the end of the stream.
                    // Other lines are forwarded with their original event args and the runner as
                    // sender.
                    this._process.OutputDataReceived += (o, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            this.OutputDataReceived?.Invoke(this, e);
                        }
                    };
                    // Reading begins only after the forwarder is attached, so no line arrives
                    // before it is in place. This throws if the stream was not redirected when the
                    // process started, and the catch below handles that.
                    this._process.BeginOutputReadLine();
                }

                if (redirectError)
                {
                    this._process.ErrorDataReceived += (o, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            this.ErrorDataReceived?.Invoke(this, e);
                        }
                    };
                    this._process.BeginErrorReadLine();
                }

                Tracer.Trace($"Started redirecting the child process streams.");
            }
            catch (Exception ex)
            {
                // A redirection failure is only logged as a warning; the process keeps running
                // without forwarded output.
                Tracer.Warning(ex, "Failed to redirect output streams for the child process!");
            }
        }
    }
}
