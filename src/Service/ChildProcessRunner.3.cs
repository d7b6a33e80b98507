/*
 * Launches an executable on a background task and controls its lifetime. Start takes a process
 * name from the file path and, in unique-name mode, first ends any running processes with that
 * name. It then hands the path, arguments, window style, environment and flags to RunProcess on a
 * long-running task. Stop clears KeepRunning, signals the start event, waits up to 1.5 seconds on
 * the stop event and then sweeps same-named processes again. Subscribers get non-empty lines from
 * the child's redirected streams, and ProcessStartCompleted reports a Start that was refused
 * because a process was already held. On macOS, unloading of the default load context triggers
 * Stop.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.Loader;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class ChildProcessRunner
    {
        /// <summary>
        /// IsRunning reports true whenever this is non-null, so Start refuses and Stop proceeds
        /// based on this reference alone.
        /// </summary>
        private Process _process;
        /// <summary>
        /// File name without extension of the last path given to Start; used in every log message
        /// and as the name StopAllProcesses searches for.
        /// </summary>
        private string _processName;

        /// <summary>
        /// When true, StopAllProcesses ends every local process with the same name before a start
        /// and after a stop; when false that sweep does nothing.
        /// </summary>
        private readonly Boolean _isUniqueProcessName;
        /// <summary>
        /// Volatile so ProcessId reads the latest value written from another thread; -1 until an id
        /// is stored.
        /// </summary>
        private volatile int _processId;
        /// <summary>
        /// Reset at each Start and set by Stop; being manual-reset, once set it stays signaled for
        /// every waiter until the next Start resets it.
        /// </summary>
        private readonly ManualResetEvent _startEvent;
        /// <summary>
        /// Reset by Stop just before Stop waits on it for up to 1500 ms.
        /// </summary>
        private readonly ManualResetEvent _stopEvent;
        /// <summary>
        /// Set by OnProcessExited when a process is held; manual-reset, so it stays signaled until
        /// something resets it.
        /// </summary>
        private readonly ManualResetEvent _stopCompleteEvent;

        /// <summary>
        /// Set true by both constructors and by Start, false by Stop.
        /// </summary>
        private Boolean _keepRunning;
        private Boolean _adminRightsRequired;

        // Events
        private EventHandler<DataReceivedEventArgs> _outputDataReceived;
        private EventHandler<DataReceivedEventArgs> _errorDataReceived;
        private EventHandler<ChildProcessRunnerStartCompletedEventArgs> _processStartCompleted;

        public event EventHandler<DataReceivedEventArgs> OutputDataReceived
        {
            // Lock-free subscribe: read the current list, build the combined list, and publish it
            // only if the field still holds the value read. If another thread changed it in
            // between, CompareExchange returns that other value and the loop retries, so no
            // concurrent subscription is lost.
            add
            {
                EventHandler<DataReceivedEventArgs> inCmp;
                EventHandler<DataReceivedEventArgs> outCmp;
                do
                {
                    outCmp = this._outputDataReceived;
                    inCmp = (EventHandler<DataReceivedEventArgs>)Delegate.Combine(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._outputDataReceived, inCmp, outCmp));
            }
            // Same retry loop with Delegate.Remove; removing a handler that was never added leaves
            // the list unchanged.
            remove
            {
                EventHandler<DataReceivedEventArgs> inCmp;
                EventHandler<DataReceivedEventArgs> outCmp;
                do
                {
                    outCmp = this._outputDataReceived;
                    inCmp = (EventHandler<DataReceivedEventArgs>)Delegate.Remove(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._outputDataReceived, inCmp, outCmp));
            }
        }

        /// <summary>
        /// Same compare-and-swap accessors as OutputDataReceived, over the stderr handler list.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> ErrorDataReceived
        {
            add
            {
                EventHandler<DataReceivedEventArgs> inCmp;
                EventHandler<DataReceivedEventArgs> outCmp;
                do
                {
                    outCmp = this._errorDataReceived;
                    inCmp = (EventHandler<DataReceivedEventArgs>)Delegate.Combine(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._errorDataReceived, inCmp, outCmp));
            }
            remove
            {
                EventHandler<DataReceivedEventArgs> inCmp;
                EventHandler<DataReceivedEventArgs> outCmp;
                do
                {
                    outCmp = this._errorDataReceived;
                    inCmp = (EventHandler<DataReceivedEventArgs>)Delegate.Remove(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._errorDataReceived, inCmp, outCmp));
            }
        }

        /// <summary>
        /// Same compare-and-swap accessors, over the list notified when a Start is refused.
        /// </summary>
        public event EventHandler<ChildProcessRunnerStartCompletedEventArgs> ProcessStartCompleted
        {
            add
            {
                EventHandler<ChildProcessRunnerStartCompletedEventArgs> inCmp;
                EventHandler<ChildProcessRunnerStartCompletedEventArgs> outCmp;
                do
                {
                    outCmp = this._processStartCompleted;
                    inCmp = (EventHandler<ChildProcessRunnerStartCompletedEventArgs>)Delegate.Combine(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._processStartCompleted, inCmp, outCmp));
            }
            remove
            {
                EventHandler<ChildProcessRunnerStartCompletedEventArgs> inCmp;
                EventHandler<ChildProcessRunnerStartCompletedEventArgs> outCmp;
                do
                {
                    outCmp = this._processStartCompleted;
                    inCmp = (EventHandler<ChildProcessRunnerStartCompletedEventArgs>)Delegate.Remove(outCmp, value);
                }
                while (outCmp != Interlocked.CompareExchange(ref this._processStartCompleted, inCmp, outCmp));
            }
        }

        /// <summary>
        /// Only the _process reference is checked, not whether the operating-system process has
        /// already exited.
        /// </summary>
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


        /// <summary>
        /// Defaults to unique-name mode, so starting and stopping sweep same-named processes.
        /// </summary>
        public ChildProcessRunner()
        {
            this._isUniqueProcessName = true;
            this._processId = -1;
            this._startEvent = new ManualResetEvent(false);
            this._stopEvent = new ManualResetEvent(false);
            this._stopCompleteEvent = new ManualResetEvent(false);
            this._keepRunning = true;
            this._isUniqueProcessName = true;
        }


        /// <summary>
        /// Passing false makes StopAllProcesses return at once, leaving other processes with the
        /// same name running.
        /// </summary>
        public ChildProcessRunner(Boolean isUniqueProcessName)
        {
            this._isUniqueProcessName = true;
            this._processId = -1;
            this._startEvent = new ManualResetEvent(false);
            this._stopEvent = new ManualResetEvent(false);
            this._stopCompleteEvent = new ManualResetEvent(false);
            this._keepRunning = true;
            this._isUniqueProcessName = isUniqueProcessName;
        }


        // Start a new process
        public void Start(
            string processFilePath,
            string arguments = null,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal,
            IDictionary<String, String> environmentVariables = null,
            ChildProcessRunnerFlags flags = ChildProcessRunnerFlags.None
        )
        {
            // Set KeepRunning state (and/or monitor thread termination) 
            this.KeepRunning = true;

            // Clear start event
            this._startEvent.Reset();

            // A second Start while a process is held raises ProcessStartCompleted with
            // CancelledByUser false and returns without launching anything. By then KeepRunning is
            // already true and the start event has been reset.
            if (this.IsRunning)
            {
                Tracer.Warning($"[ChildProcessRunner] start(): \"{this._processName}\" is already running");
                // The handler list is copied to a local before the null check, so a concurrent
                // unsubscribe cannot null it between the check and the call.
                var startCompleted = this._processStartCompleted;
                if (startCompleted != null)
                {
                    startCompleted(this, new ChildProcessRunnerStartCompletedEventArgs(this._processName, processFilePath, false));
                }

                return;
            }

            // Determine the process name from the file path
            this._processName = Path.GetFileNameWithoutExtension(processFilePath);

            // The name comes from the path, e.g. /opt/apps/agent.exe gives agent, so any agent
            // processes already running are ended before the new launch.
            this.StopAllProcesses();

            // On macOS the handler calls Stop when the default load context unloads; Stop removes
            // this subscription again.
            if (Helpers.IsMacintosh())
            {
                AssemblyLoadContext.Default.Unloading += this.OnAssemblyLoadContextUnloading;
            }

            // TaskCreationOptions.LongRunning hints that the work should get a dedicated thread
            // rather than a pool thread.
            Helpers.StartNewTask(() =>
                {
                    Tracer.Trace($"[ChildProcessRunner] Starting \"{this._processName}\" monitor task...");
                    this.RunProcess(processFilePath, arguments, windowStyle, environmentVariables, flags);
                }
                , TaskCreationOptions.LongRunning
            );
        }

        public void Stop()
        {
            if (!this.IsRunning)
            {
                Tracer.Warning($"[ChildProcessRunner] stop() - Service \"{this._processName}\" is already stopped");
                return;
            }

            // Cleared before the events below are signaled, so the stop request is already visible
            // to anything they wake.
            this.KeepRunning = false;

            // Reset before signaling, so a signal left over from an earlier stop cannot satisfy
            // the wait below.
            this._stopEvent.Reset();

            Tracer.Trace($"[ChildProcessRunner] Stopping \"{this._processName}\" ({this.ProcessId}). Waiting for termination event...");

            // Setting the start event releases any waiter on it. The stop event is then awaited
            // for at most 1500 ms; a timeout only shows as False in the trace, and shutdown
            // continues regardless.
            this._startEvent.Set();
            var stopCompleted = this._stopEvent.WaitOne(1500);

            Tracer.Trace($"[ChildProcessRunner] Service \"{this._processName}\" ({this.ProcessId}) stop event completed ({stopCompleted}).");

            if (Helpers.IsMacintosh())
            {
                AssemblyLoadContext.Default.Unloading -= this.OnAssemblyLoadContextUnloading;
            }

            // Ends any same-named process that is still alive, after a close request and a 1500 ms
            // grace period.
            this.StopAllProcesses();
        }

        /// <summary>
        /// Subscribed only on macOS by Start; runs Stop, which also unsubscribes this handler.
        /// </summary>
        private void OnAssemblyLoadContextUnloading(AssemblyLoadContext assemblyLoadContext)
        {
            Tracer.Warning($"[ChildProcessRunner] AssemblyLoadContext.Unloading - Service \"{this._processName}\"...");
            this.Stop();
        }

        /// <summary>
        /// Has the signature of a Process.Exited handler. It signals _stopCompleteEvent only when a
        /// process is held, and it logs any exception instead of throwing it back to the caller.
        /// </summary>
        private void OnProcessExited(object obj, EventArgs ev)
        {
            try
            {
                if (this._process == null)
                {
                    Tracer.Warning($"[ChildProcessRunner] Process service \"{this._processName}\" not found");
                }
                else
                {
                    Tracer.Trace($"[ChildProcessRunner] Service \"{this._processName}\" ({this.ProcessId}) exited...");
                    this._stopCompleteEvent.Set();
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"[ChildProcessRunner] Check process \"{this._processName}\" initial state...");
            }
        }

        // Determine if another instance of the process is running and shut it down properly.
        private void StopAllProcesses()
        {
            if (!this._isUniqueProcessName)
            {
                return;
            }

            // The outer try covers GetProcessesByName itself; nothing in this method is rethrown
            // to Start or Stop.
            try
            {
                Tracer.Trace($"[ChildProcessRunner] StopAllProcesses(\"{this._processName}\")...");

                // Matches the name without extension against all processes on the local machine,
                // not only ones this runner launched.
                var processes = Process.GetProcessesByName(this._processName);
                Tracer.Trace($"[ChildProcessRunner] Found {processes.Length} processes with current process name: \"{this._processName}\"");

                foreach (Process process in processes)
                {
                    try
                    {
                        Tracer.Trace($"[ChildProcessRunner] process.CloseMainWindow(): {process.Id}");

                        // A polite close comes first: CloseMainWindow asks a windowed process to
                        // close, and WaitForExit gives it up to 1500 ms.
                        if (!process.HasExited)
                        {
                            process.CloseMainWindow();
                            process.WaitForExit(1500);
                        }

                        // If there's still a running process attachedto the proces name, send a kill signal
                        if (!process.HasExited)
                        {
                            // Still alive after the grace period, for example a process with no
                            // main window to close, so it is terminated forcibly.
                            Tracer.Trace($"[ChildProcessRunner] process.Kill(): {process.Id}");
                            process.Kill();
                        }
                    }
                    catch (Exception e)
                    {
                        // Each process has its own try, so a failure on one, such as access denied
                        // or the process vanishing, is logged and the loop goes on to the rest.
                        var sb = new StringBuilder(53);
                        sb.Append("[ChildProcessRunner] Inspect ");
                        sb.Append(process.Id);
                        sb.Append(" process termination...");
                        Tracer.Error(e, sb.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"[ChildProcessRunner] Check processes with name \"{this._processName}\" termination...");
            }

        }


        /// <summary>
        /// Wires asynchronous line reading for stdout and/or stderr of _process.
        /// BeginOutputReadLine and BeginErrorReadLine throw if the matching stream was not
        /// redirected at launch or reading already began, and such exceptions end up as the warning
        /// below.
        /// </summary>
        private void SetupOutputRedirection(Boolean bOut, Boolean bErr)
        {
            if (this._process == null)
            {
                return;
            }

            try
            {
                // Asynchronously read the standard output of the spawned process.
                // This raises OutputDataReceived events for each line of output.
                if (bOut)
                {
                    this._process.OutputDataReceived += (s, ev) => {
                        // Data is null when the stream closes and empty for blank lines, and both
                        // are dropped. Subscribers only receive lines with text, with this runner
                        // as sender rather than the Process.
                        if (!String.IsNullOrEmpty(ev.Data))
                            this._outputDataReceived?.Invoke(this, ev);
                    };

                    this._process.BeginOutputReadLine();
                }

                // Asynchronously read the standard error of the spawned process.
                // This raises ErrorDataReceived events for each line of error.
                if (bErr)
                {

                    this._process.ErrorDataReceived += (s, ev) => {
                        // Same filtering and re-raising for stderr lines.
                        if (!String.IsNullOrEmpty(ev.Data))
                            this._errorDataReceived?.Invoke(this, ev);
                    };

                    this._process.BeginErrorReadLine();
                }

                Tracer.Trace("[ChildProcessRunner] Error redirecting process output:");
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "[ChildProcessRunner] Error redirecting process output:");
            }

        }
    }
}
