namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Threading;
    using Xunit;

    public class PluginStartTests
    {
        [Fact]
        public void TheStartLoadsInstalledPluginsButNotOneThatCrashedAndUnloadsThemAtTheStop()
        {
            var home = PluginPackages.NewDirectory();
            var data = Path.Combine(home, ".local", "share", "Zalbevan");
            PluginPackages.BuildDirectory(Path.Combine(data, "Plugins", "Test"), "Test");
            PluginPackages.BuildDirectory(Path.Combine(data, "Plugins", "Crashed"), "Crashed", pluginFileName: "Crashed.dll");
            Directory.CreateDirectory(Path.Combine(data, "Logs", "Crash"));
            File.WriteAllText(Path.Combine(data, "Logs", "Crash", "Crashed.dll"), "1.0.0.0");

            using var service = ServiceProcess.Start(home);
            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            service.Signal("TERM");
            Assert.True(service.Process.WaitForExit(15000));
            Assert.Equal(0, service.Process.ExitCode);

            var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, "Logs"), "*.log")));
            Assert.Contains("PluginManager: plugin 'Test' loaded from", log);
            Assert.Contains("PluginManager: plugin 'Crashed' crashed the last run and is not loaded", log);
            Assert.DoesNotContain("PluginManager: plugin 'Crashed' loaded", log);
            Assert.Contains("PluginManager: 1 plugin(s) loaded", log);
            Assert.Contains("PluginManager: plugin 'Test' unloaded", log);
            Assert.False(File.Exists(Path.Combine(data, "Logs", "Crash", PluginPackages.PluginFileName)));

            // A plugin whose load step fails is not counted as loaded.
            File.WriteAllText(Path.Combine(home, "fail-load"), "");
            using (var failing = ServiceProcess.Start(home))
            {
                Assert.True(failing.WaitForOutput("running", 30000), failing.Output);
                failing.Signal("TERM");
                Assert.True(failing.Process.WaitForExit(15000));
            }

            Assert.Contains(Directory.GetFiles(Path.Combine(data, "Logs"), "*.log"), file => File.ReadAllText(file).Contains("PluginManager: 0 plugin(s) loaded"));
        }

        [Fact]
        public void APluginThatCrashesTheServiceAfterItsLoadLeavesItsMarkerAndReportAndIsKeptOutAtTheNextStart()
        {
            var home = PluginPackages.NewDirectory();
            var data = Path.Combine(home, ".local", "share", "Zalbevan");
            PluginPackages.BuildDirectory(Path.Combine(data, "Plugins", "Test"), "Test");
            File.WriteAllText(Path.Combine(home, "crash-after-load"), "");

            using (var service = ServiceProcess.Start(home))
            {
                Assert.True(service.Process.WaitForExit(30000), service.Output);
                Assert.NotEqual(0, service.Process.ExitCode);
            }

            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(data, "Logs", "Crash", PluginPackages.PluginFileName)));
            Assert.Contains("The test plugin crashes after its load.", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, "Logs", "Crash"), "*.crash"))));

            // Loaded again, the plugin would end this run too.
            using (var service = ServiceProcess.Start(home))
            {
                Assert.True(service.WaitForOutput("running", 30000), service.Output);
                Thread.Sleep(3000);
                service.Signal("TERM");
                Assert.True(service.Process.WaitForExit(15000));
                Assert.Equal(0, service.Process.ExitCode);
            }

            Assert.Contains(Directory.GetFiles(Path.Combine(data, "Logs"), "*.log"), log => File.ReadAllText(log).Contains("PluginManager: plugin 'Test' crashed the last run and is not loaded"));
        }
    }
}
