/*
 * The half of ChildProcessRunner that runs on the task Start creates: it launches the process,
 * reports the start, forwards the redirected streams and holds the process until it exits or Stop
 * signals; a stopped process is asked to close and killed when it does not.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;

    public partial class ChildProcessRunner
    {
        /// <summary>Windows error code of a start that the user cancelled at the elevation prompt.</summary>
        private const Int32 ErrorCancelled = 1223;

        private void RunProcess(String processFilePath, String arguments, ProcessWindowStyle windowStyle, IDictionary<String, String> environmentVariables, ChildProcessRunnerFlags flags)
        {
            var cancelledByUser = false;
            try
            {
                var startInfo = new ProcessStartInfo(processFilePath, arguments ?? String.Empty)
                {
                    UseShellExecute = false,
                    WindowStyle = windowStyle,
                    RedirectStandardOutput = flags.HasFlag(ChildProcessRunnerFlags.RedirectStandardOutput),
                    RedirectStandardError = flags.HasFlag(ChildProcessRunnerFlags.RedirectErrorOutput),
                };

                // Elevation goes through the shell, which cannot redirect streams; only Windows has it.
                if (this.AdminRightsRequired && Helpers.IsWindows())
                {
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    startInfo.RedirectStandardOutput = false;
                    startInfo.RedirectStandardError = false;
                }

                if (environmentVariables != null)
                {
                    foreach (var variable in environmentVariables)
                    {
                        startInfo.Environment[variable.Key] = variable.Value;
                    }
                }

                this._processExitedEvent.Reset();
                var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                process.Exited += this.OnProcessExited;

                try
                {
                    process.Start();
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == ChildProcessRunner.ErrorCancelled)
                {
                    Tracer.Warning($"Start of child process \"{this._processName}\" cancelled by the user");
                    cancelledByUser = true;
                    process.Dispose();
                    return;
                }

                this._processId = process.Id;
                this._process = process;
                Tracer.Trace($"Child process \"{this._processName}\" started with PID {this._processId}");

                this.SetupOutputRedirection(startInfo.RedirectStandardOutput, startInfo.RedirectStandardError);
                this.ProcessStartCompleted?.Invoke(this, new ChildProcessRunnerStartCompletedEventArgs(this._processName, processFilePath, false));

                // Stop sets the stop event; the exited event ends the wait when the process ends by itself.
                WaitHandle.WaitAny(new WaitHandle[] { this._stopRequestedEvent, this._processExitedEvent });

                if (this.KeepRunning)
                {
                    // It ended by itself: let its last output and error lines through first.
                    process.WaitForExit();
                }
                else if (!process.HasExited)
                {
                    Tracer.Trace($"Closing child process with PID {this._processId}...");
                    process.CloseMainWindow();
                    if (!process.WaitForExit(1000))
                    {
                        Tracer.Trace($"Killing child process with PID {this._processId}...");
                        process.Kill();
                        process.WaitForExit(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to run child process \"{processFilePath}\"");
            }
            finally
            {
                if (this._process is null)
                {
                    // The start failed: listeners still learn that it completed.
                    this.ProcessStartCompleted?.Invoke(this, new ChildProcessRunnerStartCompletedEventArgs(this._processName, processFilePath, cancelledByUser));
                }
                else
                {
                    Tracer.Trace($"Child process \"{this._processName}\" with PID {this._processId} ended");
                    var process = this._process;
                    this._process = null;
                    process.Dispose();
                }

                this._processId = -1;
                this._runEndedEvent.Set();
            }
        }
    }
}
