namespace Zalbevan.Tests
{
    using System;
    using System.IO;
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
        }
    }
}
