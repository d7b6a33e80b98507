namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Zalbevan.Service;
    using Xunit;

    public class ChildProcessRunnerTests
    {
        private const ChildProcessRunnerFlags BothStreams = ChildProcessRunnerFlags.RedirectStandardOutput | ChildProcessRunnerFlags.RedirectErrorOutput;

        /// <summary>
        /// A copy of /bin/sh under a name of its own: the runner closes every process that has the
        /// name of the one it starts.
        /// </summary>
        private static String NewShell()
        {
            var directory = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "zbsh" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.Copy("/bin/sh", path);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static Boolean WaitUntil(Func<Boolean> condition, Int32 timeoutMilliseconds = 5000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    return false;
                }

                Thread.Sleep(20);
            }

            return true;
        }

        [Fact]
        public void TheRunnerStartsAHelperForwardsItsLinesAndStopsItEvenWhenItIgnoresSignals()
        {
            var shell = NewShell();
            var runner = new ChildProcessRunner();
            var output = new ConcurrentQueue<String>();
            var errors = new ConcurrentQueue<String>();
            var started = new ConcurrentQueue<ChildProcessRunnerStartCompletedEventArgs>();
            runner.OutputDataReceived += (s, e) => output.Enqueue(e.Data);
            runner.ErrorDataReceived += (s, e) => errors.Enqueue(e.Data);
            runner.ProcessStartCompleted += (s, e) => started.Enqueue(e);

            runner.Start(shell, "-c \"trap '' TERM INT HUP; echo \\\"out $GREETING\\\"; echo err >&2; while :; do sleep 1; done\"", ProcessWindowStyle.Hidden, new Dictionary<String, String> { ["GREETING"] = "hello" }, BothStreams);

            Assert.True(WaitUntil(() => output.Contains("out hello") && errors.Contains("err")));
            Assert.True(runner.IsRunning);
            Assert.True(started.TryDequeue(out var startCompleted));
            Assert.Equal(Path.GetFileName(shell), startCompleted.ProcessName);
            Assert.Equal(shell, startCompleted.ProcessFilePath);
            Assert.False(startCompleted.CancelledByUser);

            var processId = runner.ProcessId;
            Assert.True(processId > 0);
            runner.Stop();
            Assert.False(runner.IsRunning);
            Assert.True(WaitUntil(() => !Directory.Exists($"/proc/{processId}"), 2000));
            Directory.Delete(Path.GetDirectoryName(shell), true);
        }

        [Fact]
        public void AHelperThatEndsOrCannotStartIsNoLongerRunningAndASecondStartIsRefused()
        {
            var shell = NewShell();
            var runner = new ChildProcessRunner();
            var output = new ConcurrentQueue<String>();
            var started = new ConcurrentQueue<ChildProcessRunnerStartCompletedEventArgs>();
            runner.OutputDataReceived += (s, e) => output.Enqueue(e.Data);
            runner.ProcessStartCompleted += (s, e) => started.Enqueue(e);

            // Every line of a helper that ends by itself arrives, and only the output stream was asked for.
            runner.Start(shell, "-c \"sleep 1; for i in 1 2 3; do echo line$i; done; echo; echo err >&2\"", flags: ChildProcessRunnerFlags.RedirectStandardOutput);
            Assert.True(WaitUntil(() => runner.IsRunning));
            runner.Start(shell, "-c \"echo second\"");
            Assert.True(WaitUntil(() => started.Count == 2));
            Assert.True(WaitUntil(() => !runner.IsRunning && output.Count >= 3));
            Assert.Equal(new[] { "line1", "line2", "line3" }, output.ToArray());
            Assert.Equal(-1, runner.ProcessId);

            // A helper that cannot be started still reports the completed start.
            runner.Start(shell + ".missing");
            Assert.True(WaitUntil(() => started.Count == 3));
            Assert.False(runner.IsRunning);
            Directory.Delete(Path.GetDirectoryName(shell), true);
        }
    }
}
