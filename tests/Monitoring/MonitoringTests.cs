namespace Zalbevan.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Service;
    using Zalbevan.Stubs;

    /// <summary>The startup crash pass of the running service, against the cloud stand-in.</summary>
    public class MinidumpStartTests
    {
        /// <summary>An empty but valid minidump: the MDMP header with no streams.</summary>
        private static void WriteDump(String path, DateTime writtenUtc)
        {
            var header = new Byte[32];
            BitConverter.GetBytes(0x504D444Du).CopyTo(header, 0);
            BitConverter.GetBytes(32u).CopyTo(header, 12);
            File.WriteAllBytes(path, header);
            File.SetLastWriteTimeUtc(path, writtenUtc);
        }

        [Fact]
        public void TheStartUploadsNewDumpsWithinTheDailyBudgetAndCheckpointsThem()
        {
            var home = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            using var cloud = new CloudServer(Path.Combine(home, "cloud"));
            cloud.Start();

            var data = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Zalbevan")).FullName;
            var now = DateTime.UtcNow;
            File.WriteAllLines(Path.Combine(data, "Zalbevan.ini"), new[]
            {
                $"Service.SentryDsn=http://publickey@127.0.0.1:{cloud.Port}/1",
                $"Service.MinidumpDsn=http://dumpkey@127.0.0.1:{cloud.Port}/2",
                "Service.LastOsCrashReportChecked=" + now.AddHours(-1).ToString("o", CultureInfo.InvariantCulture),
            });
            var crashFolder = Directory.CreateDirectory(Path.Combine(home, "Library", "Logs", "DiagnosticReports")).FullName;
            WriteDump(Path.Combine(crashFolder, "Zalbevan.exe.103.dmp"), now.AddMinutes(-10));
            WriteDump(Path.Combine(crashFolder, "Zalbevan.exe.101.dmp"), now.AddMinutes(-30));
            WriteDump(Path.Combine(crashFolder, "Zalbevan_Plugin.dll.102.dmp"), now.AddMinutes(-20));
            WriteDump(Path.Combine(crashFolder, "Other.exe.104.dmp"), now.AddMinutes(-25));
            WriteDump(Path.Combine(crashFolder, "Zalbevan.exe.100.dmp"), now.AddHours(-2));

            using (var service = ServiceProcess.Start(home))
            {
                Assert.True(service.WaitForOutput("running", 30000), service.Output);
                service.Signal("TERM");
                Assert.True(service.Process.WaitForExit(15000));
                Assert.Equal(0, service.Process.ExitCode);
            }

            // The two oldest supported dumps newer than the checkpoint go up; the daily budget (2) stops the third.
            var dumps = Directory.GetFiles(cloud.GetSentryEnvelopeDirectory("2")).Select(File.ReadAllText).ToList();
            Assert.Equal(2, dumps.Count);
            Assert.All(dumps, envelope => Assert.Contains("\"attachment_type\":\"event.minidump\"", envelope));
            Assert.Contains(dumps, envelope => envelope.Contains("Zalbevan.exe.101.dmp"));
            Assert.Contains(dumps, envelope => envelope.Contains("Zalbevan_Plugin.dll.102.dmp"));
            Assert.Contains(dumps, envelope => envelope.Contains("\"minidump_type\":\"minidump\""));

            var settings = File.ReadAllText(Path.Combine(data, "Zalbevan.ini"));
            Assert.Contains("LastOsCrashReportCheckedFileName=Zalbevan_Plugin.dll.102.dmp", settings);
            Assert.Contains("MinidumpUploadsToday=2", settings);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "SentryProcessHistory"), "*.json"));

        }
    }

    /// <summary>Telemetry in this process: it uses the shared settings, so it runs with the settings tests.</summary>
    [Collection("Settings")]
    public class TelemetryTests
    {
        internal static String WaitForFile(String directory, String pattern, Func<String, Boolean> match, Func<String, String> read = null)
        {
            read ??= File.ReadAllText;
            for (var i = 0; i < 100; i++)
            {
                var text = Directory.Exists(directory)
                    ? Directory.GetFiles(directory, pattern).Select(read).FirstOrDefault(match)
                    : null;
                if (text != null)
                {
                    return text;
                }

                Thread.Sleep(100);
            }

            return null;
        }

        [Fact]
        public void TelemetryWritesABatchWhenItsBufferFillsAndKeepsOnlyFeedbackWhileDisabled()
        {
            var home = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            using var settings = new ZalbevanSettings(Path.Combine(home, "Zalbevan.ini"));
            settings.Set("TelemetryPageBufferSize", 3, "ScarifTelemetry");
            settings.Set("TelemetryPageEncrypt", false, "ScarifTelemetry");
            var telemetry = ScarifTelemetry.Instance;
            telemetry.InitializeTelemetry();
            Assert.True(telemetry.IsEnabled);

            // The settings apply when this test is the first to use telemetry; else batches may be enciphered (key 10001).
            String ReadBatch(String path) =>
                !telemetry.EncryptScarifFile ? File.ReadAllText(path) : SimpleEncryption.TryReadStringFromFile(path, out var text, 10001) ? text : String.Empty;

            var marker = Guid.NewGuid().ToString("N");

            for (var i = 0; i < telemetry.ScarifBufferSize; i++)
            {
                telemetry.TrackEvent(ScarifTelemetryEventCategory.usage, ScarifTelemetryEventId.plugin_use, new System.Collections.Generic.Dictionary<String, String> { ["Marker"] = marker });
            }

            var batch = WaitForFile(telemetry.TelemetryDirectoryPath, "*.json", text => text.Contains(marker), ReadBatch);
            Assert.NotNull(batch);
            Assert.Equal(telemetry.ScarifBufferSize, Newtonsoft.Json.Linq.JObject.Parse(batch)["Events"].Count());

            try
            {
                Assert.False(telemetry.EnableTelemetry(ConfigurationWindowType.Zalbevan, false));
                var hidden = Guid.NewGuid().ToString("N");
                var feedback = Guid.NewGuid().ToString("N");
                telemetry.TrackEvent(ScarifTelemetryEventCategory.usage, ScarifTelemetryEventId.plugin_use, new System.Collections.Generic.Dictionary<String, String> { ["Marker"] = hidden });
                telemetry.SendPluginUserFeedback("TestPlugin", 4, feedback, "test");

                var feedbackBatch = WaitForFile(telemetry.TelemetryDirectoryPath, "*.json", text => text.Contains(feedback), ReadBatch);
                Assert.NotNull(feedbackBatch);
                Assert.Contains("\"PluginUserFeedback\"", feedbackBatch);
                Assert.DoesNotContain(hidden, feedbackBatch);
            }
            finally
            {
                telemetry.EnableTelemetry(ConfigurationWindowType.Zalbevan, true);
            }
        }
    }

    /// <summary>Over the control bus, so it runs alone with the other control-bus tests (it points this process's TMPDIR at the service's).</summary>
    [Collection("ControlBus")]
    public class MonitoringBusTests
    {
        [Fact]
        public void AFailedInstallIsReportedWithItsScrubbedLogTailAndSleepAndWakeEndAndStartSessions()
        {
            var home = PluginPackages.NewDirectory();
            var work = PluginPackages.NewDirectory();
            using var cloud = PluginPackages.StartCloud(Path.Combine(work, "cloud"));
            var data = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Zalbevan")).FullName;
            File.WriteAllText(Path.Combine(data, "Zalbevan.ini"), $"Plugin.marketplaceUrl={cloud.BaseUrl}\nService.SentryDsn=http://publickey@127.0.0.1:{cloud.Port}/3\n");
            var package = PluginPackages.Build(work, "Failing");

            // The test plugin's install step writes Plugins/Failing.installed, which a folder of that name makes fail.
            Directory.CreateDirectory(Path.Combine(data, "Plugins", "Failing.installed"));
            Directory.CreateDirectory(Path.Combine(data, "Logs", "Plugins"));
            File.WriteAllText(Path.Combine(data, "Logs", "Plugins", "Failing.log"), $"loading {data}/Plugins/Failing\ninstall failed for {Environment.UserName}\n");

            using var environment = new EnvironmentScope(("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName));
            using var service = ServiceProcess.Start(home);
            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            using var client = new PatientControlBusClient();
            Assert.True(client.Connect());

            Assert.True(client.InstallPluginFromFile(package), client.LastErrorMessage);
            var report = TelemetryTests.WaitForFile(cloud.GetSentryEnvelopeDirectory("3"), "*.envelope", text => text.Contains("\"plugin_name\":\"Failing\""));
            Assert.NotNull(report);
            Assert.Contains("\"operation\":\"install\"", report);
            Assert.Contains("\"error_code\":\"PluginInstallFailed\"", report);
            Assert.Contains("\"lifecycle\":\"running\"", report);
            Assert.Contains("\"filename\":\"Failing.log\"", report);
            Assert.Contains("loading <datadir>/Plugins/Failing", report);
            Assert.DoesNotContain($"loading {data}", report);
            Assert.Contains("install failed for <username>", report);
            Assert.NotNull(TelemetryTests.WaitForFile(Path.Combine(data, "Logs", "errormondiag"), "*_captured_exception_Warning_*.json", text => text.Contains("Failing")));

            // Sessions: started at the start, ended by the sleep, started by the wake, ended by the stop.
            // The bus sends these requests without waiting for their replies, so each step waits for its session.
            Int32 Sessions(String state) => Directory.GetFiles(cloud.GetSentryEnvelopeDirectory("3"), "*.envelope").Select(File.ReadAllText).Count(text => text.Contains("\"type\":\"session\"") && text.Contains(state));
            Assert.True(ControlBusClient.GoToSleep());
            Assert.True(SpinWait.SpinUntil(() => Sessions("\"status\":\"exited\"") == 1, 10000));
            Assert.True(ControlBusClient.WakeUp());
            Assert.True(SpinWait.SpinUntil(() => Sessions("\"init\":true") == 2, 10000));
            Assert.True(ControlBusClient.StopService());
            Assert.True(service.Process.WaitForExit(15000), service.Output);
            Assert.Equal(2, Sessions("\"init\":true"));
            Assert.Equal(2, Sessions("\"status\":\"exited\""));
        }
    }
}
