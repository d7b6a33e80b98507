/*
 * Launches an executable on a long-running background task after clearing out any processes with
 * the same name. On Stop it sends a graceful stop signal, waits up to five seconds, and then
 * closes or kills every process with that name. Three ManualResetEvent fields coordinate the
 * starting task, Stop and the exit callback, while _process and _processId describe the current
 * child. Output and error lines reach subscribers only when they are non-empty. On macOS, Start
 * hooks the default AssemblyLoadContext's unloading so that the child is stopped when the host
 * shuts down, and Stop removes that hook.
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

    #region ChildProcessRunner

    public partial class ChildProcessRunner
    {
        /// <summary>
        /// Null whenever no child is held; IsRunning depends only on this reference, not on whether
        /// the operating system process is still alive.
        /// </summary>
        private Process _process;
        /// <summary>
        /// The executable's file name without extension, taken from the path given to Start;
        /// StopAllProcesses matches running processes by this name alone, so it reaches any process
        /// that shares it.
        /// </summary>
        private String _processName;
        /// <summary>
        /// Volatile because ProcessId reads it from other threads; -1 means no child id is known.
        /// </summary>
        private volatile Int32 _processId;

        /// <summary>
        /// Reset at the beginning of Start and set by Stop, which then waits on
        /// _processHoldingMutex.
        /// </summary>
        private readonly ManualResetEvent _processStartingMutex;

        /// <summary>
        /// Stop resets this and then waits up to 5000 ms for it to be set again; a signal within
        /// that time is traced as a graceful stop.
        /// </summary>
        private readonly ManualResetEvent _processHoldingMutex;

        /// <summary>
        /// Set by OnProcessExited when the child exits while _process is still held.
        /// </summary>
        private readonly ManualResetEvent _processExitingMutex;

        private Boolean _keepRunning;

        private Boolean _adminRightsRequired;

        /// <summary>
        /// Gets a value indicating whether the child process is running
        /// </summary>
        public Boolean IsRunning => this._process is not null;

        /// <summary>
        /// Process Id for the child process
        /// </summary>
        public Int32 ProcessId => this._processId;

        /// <summary>
        /// Gets or sets a value indicating whether the process should be kept running or not
        /// </summary>
        public Boolean KeepRunning
        {
            get => this._keepRunning;
            set => this._keepRunning = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the process requires administrator rights
        /// </summary>
        public Boolean AdminRightsRequired
        {
            get => this._adminRightsRequired;
            set => this._adminRightsRequired = value;
        }

        /// <summary>
        /// Occurs when process output data is received
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> OutputDataReceived;

        /// <summary>
        /// Occurs when process Error data is received
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> ErrorDataReceived;

        /// <summary>
        /// Occurs when process start has been completed, succesfully or otherwise
        /// </summary>
        public event EventHandler<ChildProcessRunnerStartCompletedEventArgs> ProcessStartCompleted;

        /// <summary>
        /// Constructor
        /// </summary>
        public ChildProcessRunner()
        {
            this._processId = -1;

            // All three events begin unsignalled.
            this._processStartingMutex = new ManualResetEvent(false);
            this._processHoldingMutex = new ManualResetEvent(false);
            this._processExitingMutex = new ManualResetEvent(false);

            this._keepRunning = true;
        }

        /// <summary>
        /// Starts the child process
        /// </summary>
        /// <param name="processFilePath"></param>
        /// <param name="arguments"></param>
        /// <param name="windowStyle"></param>
        /// <param name="environmentVariables"></param>
        /// <param name="flags"></param>
        public void Start(String processFilePath, String arguments = null, ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal,
            IDictionary<String, String> environmentVariables = null, ChildProcessRunnerFlags flags = ChildProcessRunnerFlags.None)
        {
            // KeepRunning is set back to true even when the start is refused just below.
            this.KeepRunning = true;
            this._processStartingMutex.Reset();

            // A second Start while a child is held launches nothing; subscribers get
            // ProcessStartCompleted with the current name, the new path and false for
            // CancelledByUser.
            if (this.IsRunning)
            {
                Tracer.Warning("The process is already running");
                this.ProcessStartCompleted?.Invoke(this, new ChildProcessRunnerStartCompletedEventArgs(this._processName, processFilePath, false));
                return;
            }

            // Example: a path ending in tools/helper.exe gives the name helper, which the kill
            // sweep below and in Stop looks for.
            this._processName = Path.GetFileNameWithoutExtension(processFilePath);

            // Prepare for force termination
            this.StopAllProcesses();

            // Each registration made here is removed only by Stop, which
            // OnAssemblyLoadContextUnloading also calls.
            if (Helpers.IsMacintosh())
            {
                AssemblyLoadContext.Default.Unloading += this.OnAssemblyLoadContextUnloading;
            }

            // Start a new task for asynchronous process starting and switch to the context of the new task
            Helpers.StartNewTask(() =>
            {
                Tracer.Trace("Starting a separate task to execute child process '" + this._processName + "'");
                // Start returns without waiting; RunProcess runs on this long-running task with
                // the caller's path, arguments, window style, environment and flags.
                this.RunProcess(processFilePath, arguments, windowStyle, environmentVariables, flags);
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Stops the child progress
        /// </summary>
        public void Stop()
        {
            // With no child held, Stop only traces a warning, so a second call does nothing else.
            if (!this.IsRunning)
            {
                Tracer.Warning("Process is not running, cannot be stopped.");
                return;
            }

            this.KeepRunning = false;
            // Resetting before the starting event is set means the wait below only sees a signal
            // sent after this point.
            this._processHoldingMutex.Reset();

            // Stop the child process gracefully
            Tracer.Trace($"Telling process Id {this.ProcessId} '{this._processName}' to stop");

            // Setting _processStartingMutex is the stop signal, and the child then gets up to 5000
            // ms before the forced sweep.
            this._processStartingMutex.Set();
            // exitWaitResult is false on timeout and is only traced; the sweep below runs either
            // way.
            var exitWaitResult = this._processHoldingMutex.WaitOne(5000);

            Tracer.Trace($"Signalling '{this._processName}' to stop gracefully; Graceful stop: {exitWaitResult}");

            // Still running ... force to close now
            if (Helpers.IsMacintosh())
            {
                // Removes the handler added in Start, so the host's unload no longer triggers
                // Stop.
                AssemblyLoadContext.Default.Unloading -= this.OnAssemblyLoadContextUnloading;
            }

            // Any process with the child's name that is still alive gets a window-close request
            // and, if it does not exit in time, is killed.
            this.StopAllProcesses();
        }

        /// <summary>
        /// AssemblyLoadContext unloading
        /// </summary>
        /// <param name="assemblyLoadContext"></param>
        private void OnAssemblyLoadContextUnloading(AssemblyLoadContext assemblyLoadContext)
        {
            // Start subscribes this only on macOS; Stop then does the graceful signal, the wait
            // and the kill sweep, and removes this handler.
            Tracer.Warning("Assembly load context unloading. Process '" + this._processName + "' still running");

            // By default, the process is being forcibly stopped
            this.Stop();
        }

        /// <summary>
        /// Call-back event if the process exited
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProcessExited(Object sender, EventArgs e)
        {
            try
            {
                // The exit callback can fire after the reference is cleared; then only a warning
                // is traced and the exiting event stays unsignalled.
                if (this._process is not null)
                {
                    Tracer.Trace($"Process Id {this.ProcessId} '{this._processName}' has been exited");
                    this._processExitingMutex.Set();
                }
                else
                {
                    Tracer.Warning("Process object already released");
                }
            }
            catch (Exception ex)
            {
                // A failure in the exit callback is traced instead of escaping the callback
                // thread.
                Tracer.Error(ex, "Unexpected error upon process exit");
            }
        }

        /// <summary>
        /// Utility method to kill all processes with the given name
        /// </summary>
        private void StopAllProcesses()
        {
            try
            {
                Tracer.Trace("Killing all '" + this._processName + "' processes");

                // Find all process with the given name
                var processes = Process.GetProcessesByName(this._processName);

                // When nothing matches, the array is empty and the loop does nothing.
                Tracer.Trace($"{processes.Length} processes found");

                for(var i = 0; i < processes.Length; i++)
                {
                    var process = processes[i];
                    try
                    {
                        Tracer.Trace($"Sending graceful close for process Id {process.Id}");
                        // The wait that follows gives each process up to 5000 ms, so the sweep can
                        // take about five seconds per process before any Kill.
                        process.CloseMainWindow();

                        process.WaitForExit(5000);
                        if (!process.HasExited)
                        {
                            Tracer.Trace($"Force killing process Id {process.Id}");
                            // Kill is used only when the process is still alive after the wait.
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one process is traced, and the loop goes on to the next.
                        Tracer.Error(ex, $"Got error attempting to close child process with Id {process.Id}");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Unexpected error in StopAllProcesses() for process name '{this._processName}'");
            }
        }

        /// <summary>
        /// Setup the redirection of the left-over output and error streams; called after process holding returns
        /// </summary>
        /// <param name="outputDataReceivedRequested"></param>
        /// <param name="errorDataReceivedRequested"></param>
        private void SetupOutputRedirection(Boolean outputDataReceivedRequested, Boolean errorDataReceivedRequested)
        {
            // There is nothing to attach to when no child is held.
            if (this._process is null)
            {
                return;
            }

            try
            {
                if (outputDataReceivedRequested)
                {
                    this._process.OutputDataReceived += (_, v) =>
                    {
                        // A null Data marks the end of the stream, and empty lines are dropped
                        // too, so subscribers only get lines with text.
                        if (!String.IsNullOrEmpty(v.Data))
                        {
                            this.OutputDataReceived?.Invoke(this, v);
                        }
                    };

                    // BeginOutputReadLine throws if standard output was not redirected or reading
                    // has already begun; the catch below then takes over, which also skips the
                    // error-stream setup.
                    this._process.BeginOutputReadLine();
                }

                if (errorDataReceivedRequested)
                {
                    this._process.ErrorDataReceived += (_, v) =>
                    {
                        if (!String.IsNullOrEmpty(v.Data))
                        {
                            this.ErrorDataReceived?.Invoke(this, v);
                        }
                    };

                    this._process.BeginErrorReadLine();
                }

                Tracer.Trace($"Started output/error asynchronous redirection");
            }
            catch (Exception ex)
            {
                // Failures only produce a warning, and the child keeps running without any
                // forwarding.
                Tracer.Warning(ex, "Unable to setup asynchronous stream redirections for the process");
            }
        }
    }

    #endregion
}
