/*
 * A plugin for the tests: its install and uninstall steps leave a file "<name>.installed" or
 * "<name>.uninstalled" beside its package folder.
 */
namespace Zalbevan.TestPlugin
{
    using System;
    using System.IO;

    public class TestPlugin : Plugin
    {
        public override Boolean Install() => this.Mark("installed");

        public override Boolean Uninstall() => this.Mark("uninstalled");

        private Boolean Mark(String step)
        {
            var packageDirectoryPath = Path.GetDirectoryName(this.PluginFilePath);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(packageDirectoryPath), $"{Path.GetFileName(packageDirectoryPath)}.{step}"), this.Name);
            return true;
        }
    }

    public class TestApplication : ClientApplication
    {
    }
}
