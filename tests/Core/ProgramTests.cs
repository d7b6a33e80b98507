namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    public class ProgramTests
    {
        [Fact]
        public void TheServiceStartsWritesItsFilesAndStopsOnSigterm()
        {
            var home = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            using var service = ServiceProcess.Start(home);

            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            service.Signal("TERM");
            Assert.True(service.Process.WaitForExit(15000));
            Assert.Equal(0, service.Process.ExitCode);

            var data = Path.Combine(home, ".local", "share", "Zalbevan");
            Assert.True(File.Exists(Path.Combine(data, "Zalbevan.ini")));
            var log = Assert.Single(Directory.GetFiles(Path.Combine(data, "Logs"), "*.log"));
            Assert.Contains("Zalbevan service stopped", File.ReadAllText(log));
        }
    }
}
