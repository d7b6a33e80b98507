namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>The service program started as its own process, with HOME pointed at a folder of the test's.</summary>
    public sealed class ServiceProcess : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();

        public Process Process { get; private set; }

        public String Output { get { lock (this._output) { return this._output.ToString(); } } }

        public static ServiceProcess Start(String home)
        {
            Directory.CreateDirectory(home);
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Zalbevan.Service.dll"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment["HOME"] = home;
            info.Environment.Remove("XDG_DATA_HOME");
            info.Environment["TMPDIR"] = Path.Combine(home, "tmp");
            Directory.CreateDirectory(info.Environment["TMPDIR"]);

            var service = new ServiceProcess();
            service.Process = new Process { StartInfo = info };
            service.Process.OutputDataReceived += (s, e) => service.Append(e.Data);
            service.Process.ErrorDataReceived += (s, e) => service.Append(e.Data);
            service.Process.Start();
            service.Process.BeginOutputReadLine();
            service.Process.BeginErrorReadLine();
            return service;
        }

        public Boolean WaitForOutput(String text, Int32 timeoutMilliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                if (this.Output.Contains(text))
                {
                    return true;
                }

                Thread.Sleep(50);
            }

            return false;
        }

        public void Signal(String signal) => Process.Start("kill", $"-{signal} {this.Process.Id}").WaitForExit();

        public void Dispose()
        {
            if (!this.Process.HasExited)
            {
                this.Process.Kill(true);
            }

            this.Process.Dispose();
        }

        private void Append(String line)
        {
            if (line != null)
            {
                lock (this._output)
                {
                    this._output.AppendLine(line);
                }
            }
        }
    }

    /// <summary>ControlBusClient waiting longer for its replies than its own 500 ms, for a loaded test machine.</summary>
    public sealed class PatientControlBusClient : Zalbevan.Service.ControlBusClient
    {
        public PatientControlBusClient() => this.MessageTimeout = 10000;
    }

    /// <summary>A program on the control bus that sends requests, with name and value pairs as parameters, and waits for their replies.</summary>
    public class RequestingBusClient : Zalbevan.Service.ZalbevanMessageSimpleClient
    {
        public Zalbevan.Service.ZalbevanMessageResponse Request(String name, params String[] parameters)
        {
            var request = new Zalbevan.Service.ZalbevanMessageRequest(name);
            for (var i = 0; i + 1 < parameters.Length; i += 2)
            {
                request.Parameters[parameters[i]] = parameters[i + 1];
            }

            Assert.True(this.SendAndReceiveMessage(request, out var response));
            return response;
        }
    }

    /// <summary>Sets environment variables of this process and gives their earlier values back when disposed.</summary>
    public sealed class EnvironmentScope : IDisposable
    {
        private readonly List<(String Name, String Value)> _saved = new List<(String Name, String Value)>();

        public EnvironmentScope(params (String Name, String Value)[] variables)
        {
            foreach (var (name, value) in variables)
            {
                this._saved.Add((name, Environment.GetEnvironmentVariable(name)));
                Environment.SetEnvironmentVariable(name, value);
            }
        }

        public void Dispose() => this._saved.ForEach(v => Environment.SetEnvironmentVariable(v.Name, v.Value));
    }
}
