/*
 * A plugin for the tests, for the browser "TestBrowser": its install and uninstall steps leave a
 * file "<name>.installed" or "<name>.uninstalled" beside its package folder, and it answers every
 * browser message "X" {Text} with a message "Echoed" {Text} to the browser. Loaded where HOME holds a
 * file "crash-after-load", it throws from a thread of its own 1.5 s after its load; where it holds
 * "fail-load", its load step throws. Its Strings resources ("Quit", in de "Beenden") serve the
 * localization tests.
 */
namespace Zalbevan.TestPlugin
{
    using System;
    using System.IO;
    using System.Threading;
    using Zalbevan.Service;

    public class TestPlugin : WebExtensionPlugin
    {
        public TestPlugin() : base("TestBrowser")
        {
        }

        protected override void LoadConfiguration()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (File.Exists(Path.Combine(home, "fail-load")))
            {
                throw new InvalidOperationException("The test plugin fails its load.");
            }

            if (File.Exists(Path.Combine(home, "crash-after-load")))
            {
                new Thread(() =>
                {
                    Thread.Sleep(1500);
                    throw new InvalidOperationException("The test plugin crashes after its load.");
                }).Start();
            }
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
