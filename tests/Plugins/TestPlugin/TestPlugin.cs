/*
 * A plugin for the tests, for the browser "TestBrowser": its install and uninstall steps leave a
 * file "<name>.installed" or "<name>.uninstalled" beside its package folder, and it answers every
 * browser message "X" {Text} with a message "Echoed" {Text} to the browser.
 */
namespace Zalbevan.TestPlugin
{
    using System;
    using System.IO;
    using Zalbevan.Service;

    public class TestPlugin : WebExtensionPlugin
    {
        public TestPlugin() : base("TestBrowser")
        {
        }

        public override Boolean Install() => this.Mark("installed");

        public override Boolean Uninstall() => this.Mark("uninstalled");

        protected override void BrowserMessageReceived(ZalbevanMessageRequest request)
        {
            var echo = new ZalbevanMessageRequest("Echoed");
            echo.Parameters["Text"] = request.GetParameterString("Text");
            this.SendBrowserMessage(echo);
        }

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
