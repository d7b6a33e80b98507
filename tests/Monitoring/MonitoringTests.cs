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

            // The monitoring session started at the start ends at the stop.
            var events = Directory.GetFiles(cloud.GetSentryEnvelopeDirectory("1")).Select(File.ReadAllText).ToList();
            Assert.Contains(events, envelope => envelope.Contains("\"type\":\"session\"") && envelope.Contains("\"status\":\"exited\""));
        }
    }

    /// <summary>Error reports and telemetry in this process: they use the shared settings, so they run with the settings tests.</summary>
    [Collection("Settings")]
    public class MonitoringTests
    {
        private static String WaitForFile(String directory, String pattern, Func<String, Boolean> match, Func<String, String> read = null)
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
        public void AFailedPluginInstallReachesTheStandInWithItsTagsScrubbedLogTailAndLocalCopy()
        {
            var home = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            try
            {
                using var cloud = new CloudServer(Path.Combine(home, "cloud"));
                cloud.Start();
                using var settings = new ZalbevanSettings(Path.Combine(home, "Zalbevan.ini"));
                var dataDirectory = Helpers.GetZalbevanDataDirectory();
                var diagnostics = Path.Combine(Tracer.GetLogFileDirectory(), "errormondiag");

                // Without a DSN setting the built-in placeholder leaves monitoring off.
                SentryErrorMonitoring.Init();
                SentryErrorMonitoring.CaptureMessage("not sent");
                Assert.False(Directory.Exists(diagnostics));

                settings.Set("SentryDsn", $"http://publickey@127.0.0.1:{cloud.Port}/7", "Service");
                SentryErrorMonitoring.Init();
                var logPath = PluginLogFile.GetLogFilePath("TestPlugin");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.WriteAllText(logPath, $"loading {dataDirectory}/Plugins/TestPlugin/TestPlugin.dll\nfailed\n");

                SentryErrorMonitoring.ReportPluginInstallationFailure(
                    "install", "TestPlugin.lplug4", "TestPlugin", ZalbevanErrorCodes.NotFound,
                    $"no file {dataDirectory}/Plugins/TestPlugin.lplug4", new InvalidOperationException("bad package"));
                SentryErrorMonitoring.Flush();

                var envelope = WaitForFile(cloud.GetSentryEnvelopeDirectory("7"), "*.envelope", text => text.Contains("TestPlugin"));
                Assert.NotNull(envelope);
                Assert.Contains("\"plugin_name\":\"TestPlugin\"", envelope);
                Assert.Contains("\"error_code\":\"NotFound\"", envelope);
                Assert.Contains("\"filename\":\"TestPlugin.log\"", envelope);
                Assert.Contains("loading <datadir>/Plugins/TestPlugin/TestPlugin.dll", envelope);
                Assert.Contains("no file \\u003Cdatadir\\u003E/Plugins", envelope);
                Assert.DoesNotContain(dataDirectory, envelope);

                var copy = WaitForFile(diagnostics, "*_captured_exception_Warning_*.json", text => text.Contains("bad package"));
                Assert.NotNull(copy);
                Assert.Contains("InvalidOperationException", copy);
            }
            finally
            {
                SentryErrorMonitoring.Close();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            }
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
}
