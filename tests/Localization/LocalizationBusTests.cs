namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;
    using Zalbevan.Service;

    /// <summary>The control-bus tests point TMPDIR (the bus's scope and the cache folder's place) at their own folders, so these run with them, alone.</summary>
    [Collection("ControlBus")]
    public class LocalizationBusTests
    {
        [Fact]
        public void GeneratePluginXliffFilesWritesTheFileOfALoadedPluginOverTheBus()
        {
            var home = LocalizationTests.NewDirectory();
            var output = LocalizationTests.NewDirectory();
            var data = Path.Combine(home, ".local", "share", "Zalbevan");
            PluginPackages.BuildDirectory(Path.Combine(data, "Plugins", "Test"), "Test");

            using var environment = new EnvironmentScope(("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName));
            using var service = ServiceProcess.Start(home);
            Assert.True(service.WaitForOutput("running", 30000), service.Output);
            using var client = new PatientControlBusClient();
            Assert.True(client.Connect());

            Assert.True(client.GeneratePluginXliffFiles("Test", output, true), client.LastErrorMessage);
            var filePath = Path.Combine(output, "Test_" + LocalizationEngine.FakeLanguage + ".xliff");
            var dictionary = new XliffDictionary().ReadFile(filePath);
            Assert.Equal("}0{ teseR", dictionary["Test___General___" + LocalizationEngine.ResetDisplayNameTemplate]);

            Assert.False(client.GeneratePluginXliffFiles("Nobody", output, false));
            Assert.Contains("'Nobody' is not loaded", client.LastErrorMessage);
            var notAFolder = Path.Combine(output, "file");
            File.WriteAllText(notAFolder, "");
            Assert.False(client.GeneratePluginXliffFiles("Test", notAFolder, false));
            Assert.Contains("Cannot write the XLIFF file", client.LastErrorMessage);

            Assert.True(ControlBusClient.StopService());
            Assert.True(service.Process.WaitForExit(15000), service.Output);
        }

        [Fact]
        public void EngineServesAStringOfAnEmbeddedResourcesSatellite()
        {
            // The XLIFF file makes de a language of the module; the satellite adds its strings.
            var directory = LocalizationTests.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "de.xlf"), LocalizationTests.Xliff("de", LocalizationTests.Unit("Save", "Save", "Speichern")));
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TestPlugin", PluginPackages.PluginFileName));
            using var engine = new FastDictionaryEngine("LocTest" + Guid.NewGuid().ToString("N"), new DirectoryInfo(directory), assembly, "de");
            Assert.Equal("Speichern", engine.GetString("Save"));
            Assert.Equal("Beenden", engine.GetString("Quit"));
        }

        [Fact]
        public void EngineServesEachLanguageFromItsCacheAndRebuildsADamagedCache()
        {
            var directory = LocalizationTests.NewDirectory();
            var module = "LocTest" + Guid.NewGuid().ToString("N") + ".Plugin";
            File.WriteAllText(Path.Combine(directory, module + ".de.xlf"), LocalizationTests.Xliff("de", LocalizationTests.Unit("Save", "Save", "Speichern") + "\n" + LocalizationTests.Unit("Open", "Open", "Öffnen")));
            File.WriteAllText(Path.Combine(directory, module + ".fr.xlf"), LocalizationTests.Xliff("fr", LocalizationTests.Unit("Save", "Save", "Enregistrer")));
            File.WriteAllText(Path.Combine(directory, module + ".en-US.xlf"), LocalizationTests.Xliff("en-US", LocalizationTests.Unit("Save", "Save", "Store")));
            var cacheDe = Path.Combine(FastDictionaryEngine.GetCacheDirectoryPath(), module + "_de.json");

            using (var engine = new FastDictionaryEngine(module, new DirectoryInfo(directory), null, "de"))
            {
                Assert.Equal(new[] { "de", "en-US", "fr" }, engine.GetSupportedLanguages().OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal("Speichern", engine.GetString("Save"));
                Assert.Equal("Missing", engine.GetString("Missing"));

                Assert.True(engine.SetCurrentLanguage("fr"));
                Assert.Equal("Enregistrer", engine.GetString("Save"));
                Assert.Equal("Open", engine.GetString("Open"));

                Assert.False(engine.SetCurrentLanguage("it"));
                Assert.Equal("fr", engine.CurrentLanguage);
                Assert.True(engine.SetCurrentLanguage(null));
                Assert.Equal("Save", engine.GetString("Save"));
                Assert.True(engine.SetCurrentLanguage("en-US"));
                Assert.Equal("Store", engine.GetString("Save"));
            }

            Assert.True(File.Exists(cacheDe));

            // A second run reads the cache, not the changed XLIFF file.
            File.WriteAllText(Path.Combine(directory, module + ".de.xlf"), LocalizationTests.Xliff("de", LocalizationTests.Unit("Save", "Save", "Sichern")));
            using (var engine = new FastDictionaryEngine(module, new DirectoryInfo(directory), null, "de"))
            {
                Assert.Equal("Speichern", engine.GetString("Save"));
                Assert.Equal("Öffnen", engine.GetString("Open"));
            }

            // A damaged cache fails its check and is built again from the XLIFF file.
            var bytes = File.ReadAllBytes(cacheDe);
            bytes[bytes.Length - 1] ^= 0xFF;
            File.WriteAllBytes(cacheDe, bytes);
            using (var engine = new FastDictionaryEngine(module, new DirectoryInfo(directory), null, "de"))
            {
                Assert.Equal("Sichern", engine.GetString("Save"));
                Assert.Equal("Open", engine.GetString("Open"));
            }
        }
    }
}
