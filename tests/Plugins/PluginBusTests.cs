namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using Xunit;
    using Zalbevan.Service;

    /// <summary>Points this process's TMPDIR (the control bus's scope) at the service's, so it runs with the other control-bus tests, alone.</summary>
    [Collection("ControlBus")]
    public class PluginBusTests
    {
        [Fact]
        public void OverTheBusPluginsInstallServeTheirBrowserReloadUninstallAndTheDeveloperModeChanges()
        {
            var home = PluginPackages.NewDirectory();
            var work = PluginPackages.NewDirectory();
            using var cloud = PluginPackages.StartCloud(Path.Combine(work, "cloud"));
            var data = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Zalbevan")).FullName;
            File.WriteAllText(Path.Combine(data, "Zalbevan.ini"), $"Plugin.marketplaceUrl={cloud.BaseUrl}\n");
            var signed = PluginPackages.Build(work, "Test");
            var tampered = PluginPackages.Build(work, "Tampered", alter: d => File.AppendAllText(Path.Combine(d, "metadata", "metadata.yaml"), "Description: changed\n"));

            using var environment = new EnvironmentScope(("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName));
            using var service = ServiceProcess.Start(home);
            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            using var events = new BusClient();
            Assert.True(events.Connect(ControlBus.GetServerName(), ControlBusMessageHandler.ServiceChannelName));
            using var client = new PatientControlBusClient();
            Assert.True(client.Connect());

            Assert.True(client.InstallPluginFromFile(signed), client.LastErrorMessage);
            events.AssertNext(ControlBusClient.PluginInstallationFinishedEventName, "Test", ZalbevanErrorCodes.Success);
            Assert.True(File.Exists(Path.Combine(data, "Plugins", "Test.installed")));
            Assert.True(client.InstallPluginFromFile(tampered));
            events.AssertNext(ControlBusClient.PluginInstallationFinishedEventName, "Tampered", ZalbevanErrorCodes.PackageVerificationFailed);
            Assert.False(Directory.Exists(Path.Combine(data, "Plugins", "Tampered")));

            // The plugin's browser channel passes requests to it, and it answers on the channel.
            using var browser = new BusClient();
            Assert.True(browser.Connect(ControlBus.GetServerName(), "WebExtensionPlugin-TestBrowser"));
            Assert.False(browser.Request("Hello", "Text", "hi").Failed);
            Assert.True(browser.Echoes.TryTake(out var echo, 10000));
            Assert.Equal("hi", echo);

            Assert.False(events.Request("LoadOrReloadPlugin", "PluginName", "Test").Failed);
            Assert.False(events.Request("UnloadPlugin", "PluginName", "Test").Failed);
            Assert.True(events.Request("UnloadPlugin", "PluginName", "Test").Failed);
            Assert.False(events.Request("LoadOrReloadPlugin", "PluginName", "Test").Failed);

            Assert.True(client.GetDeveloperMode(out var isDeveloperMode));
            Assert.False(isDeveloperMode);
            Assert.True(client.SetDeveloperMode(true, out var isChanging));
            Assert.True(isChanging);
            Assert.True(events.Events.TryTake(out var modeEvent, 20000));
            Assert.Equal(ControlBusClient.DeveloperModeChangedEventName, modeEvent.Name);
            var mode = modeEvent.GetDataAsObject<ControlBusDeveloperModeChangedEventArgs>();
            Assert.True(mode.IsDeveloperMode);
            Assert.True(mode.ArePluginsReloaded);
            Assert.True(client.GetDeveloperMode(out isDeveloperMode));
            Assert.True(isDeveloperMode);
            Assert.True(client.SetDeveloperMode(true, out isChanging));
            Assert.False(isChanging);

            Assert.True(client.UninstallPluginFromName("Test"));
            events.AssertNext(ControlBusClient.PluginUninstallationFinishedEventName, "Test", ZalbevanErrorCodes.Success);
            Assert.False(Directory.Exists(Path.Combine(data, "Plugins", "Test")));
            Assert.True(File.Exists(Path.Combine(data, "Plugins", "Test.uninstalled")));

            Assert.True(ControlBusClient.StopService());
            Assert.True(service.Process.WaitForExit(15000), service.Output);

            Assert.Contains("DeveloperMode=true", File.ReadAllText(Path.Combine(data, "Zalbevan.ini")), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A program on the bus: records the plugin events, and the Echoed messages of a browser channel.</summary>
        private sealed class BusClient : RequestingBusClient
        {
            public BusClient() => this.MessageTimeout = 20000;

            public BlockingCollection<ZalbevanMessageEvent> Events { get; } = new BlockingCollection<ZalbevanMessageEvent>();

            public BlockingCollection<String> Echoes { get; } = new BlockingCollection<String>();

            public void PluginInstallationFinished(ZalbevanMessageEvent @event) => this.Events.Add(@event);

            public void PluginUninstallationFinished(ZalbevanMessageEvent @event) => this.Events.Add(@event);

            public void DeveloperModeChanged(ZalbevanMessageEvent @event) => this.Events.Add(@event);

            public Object Echoed(ZalbevanMessageRequest request)
            {
                this.Echoes.Add(request.GetParameterString("Text"));
                return true;
            }

            public void AssertNext(String eventName, String pluginName, ZalbevanErrorCodes errorCode)
            {
                Assert.True(this.Events.TryTake(out var @event, 20000), eventName);
                Assert.Equal(eventName, @event.Name);
                var finished = @event.GetDataAsObject<ControlBusPluginInstallationFinishedEventArgs>();
                Assert.Equal(pluginName, finished.PluginName);
                Assert.Equal((Int32)errorCode, finished.ErrorCode);
            }
        }
    }
}
