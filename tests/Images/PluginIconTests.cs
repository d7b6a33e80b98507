namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using Xunit;
    using Zalbevan.Service;

    public class PluginIconTests
    {
        [Fact]
        public void APluginsDefaultActionIconIsLoadedFromItsMetadataFolder()
        {
            var work = PluginPackages.NewDirectory();
            var pluginsDirectoryPath = Path.Combine(work, "Plugins");
            var iconFilePath = Path.Combine(PluginPackages.BuildDirectory(Path.Combine(pluginsDirectoryPath, "Icons"), "Icons"), "metadata", Constants.DefaultActionIconFileName);
            File.WriteAllText(iconFilePath, "{ \"BackgroundColor\": \"#FF000080\", \"Items\": [ { \"ItemType\": \"Text\", \"Text\": \"Go\" } ] }");

            using var manager = new PluginManager(pluginsDirectoryPath);
            Assert.Equal(1, manager.LoadAll());
            Assert.True(manager.TryGetPlugin("Icons", out var context));
            var icon = context.GetDefaultActionIcon();
            Assert.NotNull(icon);
            Assert.True(icon.TryGetText(out var text));
            Assert.Equal("Go", text);
            Assert.Equal(0xFF000080u, icon.BackgroundColor.ARGB);

            // A file that is no ActionIcon leaves the plugin without a default icon.
            File.WriteAllText(iconFilePath, "{ \"Items\": [ { \"ItemType\": 7 } ] }");
            Assert.Equal(ZalbevanErrorCodes.Success, manager.LoadOrReloadPlugin("Icons"));
            Assert.True(manager.TryGetPlugin("Icons", out context));
            Assert.Null(context.GetDefaultActionIcon());
            manager.UnloadAll();
        }
    }
}
