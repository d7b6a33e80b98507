namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;
    using Xunit;
    using Zalbevan.Service;

    public class PluginManagerTests
    {
        [Fact]
        public void ASignedPackageInstallsLoadsReloadsAndUninstalls()
        {
            _ = PluginPackages.Cloud;
            var work = PluginPackages.NewDirectory();
            using var manager = new PluginManager(Path.Combine(work, "Plugins"));

            Assert.Equal(ZalbevanErrorCodes.Success, manager.InstallPluginFromFile(PluginPackages.Build(work, "Test"), out var name));
            Assert.Equal("Test", name);
            Assert.True(File.Exists(Path.Combine(manager.PluginsDirectoryPath, "Test.installed")));
            Assert.True(manager.TryGetPlugin("test", out var context));
            Assert.Equal("Test", context.Plugin.Name);
            Assert.NotNull(context.Plugin.ClientApplication);
            Assert.Equal(Path.Combine(manager.PluginsDirectoryPath, "Test", PluginPackages.PluginFileName), context.Plugin.AssemblyFilePath);
            Assert.True(context.IsUnloadable);
            Assert.Equal(PluginConditionStatus.Normal, context.PluginCondition.PluginConditionStatus);

            // A request reloads it; so does a change of its file, through PluginChanged.
            Assert.Equal(ZalbevanErrorCodes.Success, manager.LoadOrReloadPlugin("Test"));
            Assert.True(manager.TryGetPlugin("Test", out var reloaded));
            Assert.NotSame(context, reloaded);
            Assert.Null(context.Plugin);
            var pluginFilePath = reloaded.Plugin.AssemblyFilePath;
            File.WriteAllBytes(pluginFilePath, File.ReadAllBytes(pluginFilePath));
            var watch = Stopwatch.StartNew();
            PluginContext changed = null;
            while (watch.ElapsedMilliseconds < 10000 && (!manager.TryGetPlugin("Test", out changed) || changed == reloaded))
            {
                Thread.Sleep(50);
            }

            Assert.True(manager.TryGetPlugin("Test", out changed));
            Assert.NotSame(reloaded, changed);

            Assert.Equal(ZalbevanErrorCodes.Success, manager.UnloadPlugin("Test"));
            Assert.Equal(ZalbevanErrorCodes.NotFound, manager.UnloadPlugin("Test"));
            Assert.Equal(ZalbevanErrorCodes.Success, manager.ReinstallPlugin("Test"));
            Assert.True(manager.TryGetPlugin("Test", out _));

            Assert.Equal(ZalbevanErrorCodes.Success, manager.UninstallPlugin("Test"));
            Assert.True(File.Exists(Path.Combine(manager.PluginsDirectoryPath, "Test.uninstalled")));
            Assert.False(Directory.Exists(Path.Combine(manager.PluginsDirectoryPath, "Test")));
            Assert.False(manager.TryGetPlugin("Test", out _));
            Assert.Equal(ZalbevanErrorCodes.NotFound, manager.UninstallPlugin("Test"));
            Assert.Equal(ZalbevanErrorCodes.NotFound, manager.LoadOrReloadPlugin("../Test"));
        }

        [Fact]
        public void UnsignedAlteredOrForeignSignedPackagesAreRefused()
        {
            _ = PluginPackages.Cloud;
            var work = PluginPackages.NewDirectory();
            using var manager = new PluginManager(Path.Combine(work, "Plugins"));
            using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

            var packages = new[]
            {
                PluginPackages.Build(work, "Unsigned", sign: false),
                PluginPackages.Build(work, "Altered", alter: d => File.AppendAllText(Path.Combine(d, PluginPackages.PluginFileName), "x")),
                PluginPackages.Build(work, "Added", alter: d => File.WriteAllText(Path.Combine(d, "extra.txt"), "x")),
                PluginPackages.Build(work, "BadSignature", alter: d => File.WriteAllText(LibraryPackageHashFile.GetHashFilePath(d) + ".sig", "00")),
                PluginPackages.Build(work, "Foreign", key: foreignKey),
            };
            foreach (var package in packages)
            {
                Assert.Equal(ZalbevanErrorCodes.PackageVerificationFailed, manager.InstallPluginFromFile(package, out var name));
                Assert.False(Directory.Exists(Path.Combine(manager.PluginsDirectoryPath, name)), name);
            }

            Assert.Empty(manager.Plugins);
            Assert.Equal(ZalbevanErrorCodes.NotFound, manager.InstallPluginFromFile(Path.Combine(work, "missing.lplug4"), out _));
        }

        [Fact]
        public void MetadataNeedsItsKeysAndDecidesOsSupportAndApplicationMatches()
        {
            const String Required = "Type: plugin\nName: Test\nDisplayName: Test\nVersion: 1.0\n";
            Assert.True(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required + "HomePageUrl: not a url\n", out var metadata));
            Assert.Null(metadata.HomePageUrl);
            Assert.True(metadata.IsPlugin());
            Assert.False(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required.Replace("DisplayName: Test\n", ""), out _));
            Assert.False(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required.Replace("Name: Test", "Name: a/b"), out _));
            Assert.False(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required.Replace("Version: 1.0", "Version: one"), out _));
            Assert.False(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required.Replace("Type: plugin", "Type: spreadsheet"), out _));

            // Linux takes the Mac folder: without one only a virtual or remote plugin runs here; a Windows-only package never does.
            Assert.False(metadata.IsOsSupported());
            metadata.PluginFolderMac = "bin";
            Assert.True(metadata.IsOsSupported());
            metadata.SetWindowsOnly();
            Assert.False(metadata.IsOperatingSystemSupported());
            metadata.SetMacOnly();
            Assert.True(metadata.IsOperatingSystemSupported());
            _ = PluginPackages.Cloud;
            var work = PluginPackages.NewDirectory();
            using var manager = new PluginManager(Path.Combine(work, "Plugins"));
            Assert.Equal(ZalbevanErrorCodes.NotSupported, manager.InstallPluginFromFile(PluginPackages.Build(work, "WinOnly", "Capabilities: [WindowsOnly]\n"), out _));

            Assert.True(LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(Required + "ApplicationPatterns:\n  DisplayNamePattern: ^Text Ed.*\n  BrowserUrlPattern: example\\.org\n", out var application));
            Assert.True(application.AreApplicationPatternsAvailable());
            Assert.True(application.MatchesApplication("any", "/usr/bin/any", "Text Editor"));
            Assert.False(application.MatchesApplication("any", "/usr/bin/any", "Other"));
            Assert.True(application.MatchesBrowserUrl("https://example.org/a"));
            Assert.False(metadata.MatchesBrowserUrl("https://example.org/a"));
        }

    }

    /// <summary>Runs with the settings tests: it makes its own settings file the process-wide one.</summary>
    [Collection("Settings")]
    public class PluginDeveloperModeTests
    {
        [Fact]
        public void DeveloperModeIsStoredAndAChangeReloadsThePlugins()
        {
            _ = PluginPackages.Cloud;
            var work = PluginPackages.NewDirectory();
            using var settings = new ZalbevanSettings(Path.Combine(work, "Zalbevan.ini"));
            using var manager = new PluginManager(Path.Combine(work, "Plugins"));
            Assert.Equal(ZalbevanErrorCodes.Success, manager.InstallPluginFromFile(PluginPackages.Build(work, "Test"), out _));
            Assert.True(manager.TryGetPlugin("Test", out var context));

            Assert.False(manager.IsDeveloperMode);
            Assert.True(manager.SetDeveloperMode(true, out var reloaded));
            Assert.True(reloaded);
            Assert.True(ServiceHelpers.IsDeveloperMode);
            Assert.True(manager.TryGetPlugin("Test", out var after));
            Assert.NotSame(context, after);
            Assert.False(manager.SetDeveloperMode(true, out reloaded));
            Assert.False(reloaded);
            settings.Dispose();
            using var stored = new ZalbevanSettings(Path.Combine(work, "Zalbevan.ini"));
            Assert.True(stored.Get("DeveloperMode", false));
        }
    }
}
