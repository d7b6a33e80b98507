namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Logi.LocalConnection;
    using Xunit;
    using Zalbevan.Service;

    /// <summary>These tests point TMPDIR (the control bus's scope), PATH or HOME of this process at their own folders, so they run alone.</summary>
    [CollectionDefinition("ControlBus", DisableParallelization = true)]
    public class ControlBusCollection
    {
    }

    [Collection("ControlBus")]
    public class ControlBusTests
    {
        [Fact]
        public void TheServiceAnswersPingPassesWindowRequestsOnOpensUrlsAndStops()
        {
            var home = NewFolder();
            var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
            var opened = Path.Combine(home, "opened.txt");
            var opener = Path.Combine(bin, "xdg-open");
            File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var environment = new EnvironmentScope(("TMPDIR", Path.Combine(home, "tmp")), ("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH")));
            Assert.False(ControlBusClient.IsServiceStarted());

            using var service = ServiceProcess.Start(home);
            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            Assert.True(ControlBusClient.IsServiceStarted());

            using var configurationProgram = new RecordingBusClient();
            Assert.True(configurationProgram.Connect(ControlBus.GetServerName(), ControlBusMessageHandler.ServiceChannelName));
            Assert.True(ControlBusClient.OpenConfigurationWindow(ConfigurationWindowType.OptionsPlus));
            Assert.True(configurationProgram.Events.TryTake(out var windowEvent, 10000));
            Assert.Equal("OpenConfigurationWindow", windowEvent.Name);
            Assert.Equal("OptionsPlus", windowEvent.Parameters["ConfigurationWindowType"]);

            Assert.True(ControlBusClient.ExecuteUrl("https://example.invalid/page?a=1"));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Contains("https://example.invalid/page?a=1"), 10000));

            // Unknown names, missing or bad parameters and a failing opener get error replies.
            Assert.Equal((Int32)ZalbevanErrorCodes.NotSupported, configurationProgram.Request("NoSuchRequest").ErrorCode);
            Assert.Equal((Int32)ZalbevanErrorCodes.ParameterNotFound, configurationProgram.Request("ExecuteUrl").ErrorCode);
            Assert.Equal((Int32)ZalbevanErrorCodes.ParameterNotFound, configurationProgram.Request("CloseConfigurationWindow", "ConfigurationWindowType", "Nothing").ErrorCode);
            File.WriteAllText(opener, "#!/bin/sh\nexit 3\n");
            var failed = configurationProgram.Request("ExecuteUrl", "UrlToExecute", "https://example.invalid/");
            Assert.True(failed.Failed);
            Assert.Equal((Int32)ZalbevanErrorCodes.GenericError, failed.ErrorCode);
            Assert.False(configurationProgram.Request(ControlBus.MessageNamePing).Failed);
            Assert.Throws<ArgumentException>(() => ControlBusClient.SendServiceMessage(ControlBus.MessageNamePing, "odd"));

            Assert.True(ControlBusClient.StopService());
            Assert.True(service.Process.WaitForExit(15000), service.Output);
            Assert.Equal(0, service.Process.ExitCode);
            Assert.False(ControlBusClient.IsServiceStarted());
        }

        [Fact]
        public void ZalbevanToolStartsWaitsForRestartsAndStopsTheService()
        {
            var home = NewFolder();
            using var environment = new EnvironmentScope(("HOME", home), ("XDG_DATA_HOME", null), ("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName));
            Assert.False(ZalbevanTool.IsServiceReady());
            try
            {
                Assert.True(ZalbevanTool.StartService());
                Assert.True(ZalbevanTool.WaitForServiceToStart(30000));
                Assert.True(ZalbevanTool.StartService());
                Assert.True(ZalbevanTool.RestartService());
                Assert.True(ZalbevanTool.WaitForServiceToStart(30000));
                // Each process keeps its own log, so a second one tells of the new process.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(home, ".local", "share", "Zalbevan", "Logs"), "Zalbevan.Service_*.log").Length);
                Assert.True(ZalbevanTool.StopService());
                Assert.True(ZalbevanTool.WaitForServiceToStop(15000));
                Assert.False(ZalbevanTool.IsServiceReady());
                Assert.False(ServiceTool.RestartService());
            }
            finally
            {
                if (ZalbevanTool.IsServiceRunning())
                {
                    ControlBusClient.StopService();
                }
            }
        }

        [Fact]
        public void WaitForServiceEventSkipsOtherEventsAndEndsAtItsTimeout()
        {
            var server = new LogiConnectionChannelServer();
            var serverName = "test" + Guid.NewGuid().ToString("N");
            Assert.True(server.Start(serverName));
            try
            {
                using var client = new ControlBusClient();
                Assert.True(client.Connect(serverName, ControlBusMessageHandler.ServiceChannelName));
                void Send(String name, String data) => Task.Delay(300).ContinueWith(_ => server.SendMessage(null, ControlBusMessageHandler.ServiceChannelName, LogiConnectionFlags.None,
                    Encoding.UTF8.GetBytes($"{{\"MessageType\":2,\"Name\":\"{name}\",\"Data\":{data}}}")));

                Send(ControlBusClient.DeveloperModeChangedEventName, "{\"IsDeveloperMode\":true,\"ArePluginsReloaded\":false}");
                var wait = Task.Run(() => client.WaitForServiceEvent<ControlBusPluginInstallationFinishedEventArgs>(ControlBusClient.PluginInstallationFinishedEventName, 1000, out _));
                Assert.True(wait.Wait(10000));
                Assert.False(wait.Result);

                Send(ControlBusClient.PluginInstallationFinishedEventName, "{\"PluginName\":\"Demo\",\"ErrorCode\":5}");
                Assert.True(client.WaitForServiceEvent(ControlBusClient.PluginInstallationFinishedEventName, 10000, out ControlBusPluginInstallationFinishedEventArgs args));
                Assert.Equal("Demo", args.PluginName);
                Assert.Equal(5, args.ErrorCode);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SanitizeUserNameKeepsSafeNamesAndHashesChangedOnes()
        {
            String Hash(String name) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)), 0, 6);

            Assert.Equal("alice.B-2_x", ControlBus.SanitizeUserName("alice.B-2_x"));
            Assert.Equal("unknown", ControlBus.SanitizeUserName(null));
            Assert.Equal("unknown", ControlBus.SanitizeUserName(""));
            Assert.Equal("build_agent_" + Hash("build agent"), ControlBus.SanitizeUserName("build agent"));
            Assert.Equal("j_rg_" + Hash("jörg"), ControlBus.SanitizeUserName("jörg"));
            Assert.Equal("bob_" + Hash(".bob."), ControlBus.SanitizeUserName(".bob."));
            Assert.Equal("user_" + Hash("..."), ControlBus.SanitizeUserName("..."));
            Assert.Equal(new String('a', 47) + "_" + Hash(new String('a', 48)), ControlBus.SanitizeUserName(new String('a', 48)));
            Assert.Equal(new String('a', 47), ControlBus.SanitizeUserName(new String('a', 47)));
            Assert.StartsWith("controlbus", ControlBus.GetServerName());
        }

        private static String NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zb-bus", Guid.NewGuid().ToString("N").Substring(0, 12))).FullName;

        /// <summary>A connected program that records the events it gets and sends requests with replies.</summary>
        private sealed class RecordingBusClient : RequestingBusClient
        {
            public RecordingBusClient()
            {
                this.MessageTimeout = 10000;
            }

            public BlockingCollection<ZalbevanMessageEvent> Events { get; } = new BlockingCollection<ZalbevanMessageEvent>();

            public void OpenConfigurationWindow(ZalbevanMessageEvent @event) => this.Events.Add(@event);
        }
    }
}
