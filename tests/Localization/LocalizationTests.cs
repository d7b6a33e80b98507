namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using BelraNix;
    using Xunit;

    public class LocalizationTests
    {
        internal static String NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "zalbevan-tests", "loc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        internal static String Xliff(String language, String units) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<xliff version=\"1.2\">\n"
            + $"  <file original=\"{language}\" source-language=\"en-US\" target-language=\"{language}\" datatype=\"plaintext\">\n"
            + "    <body>\n" + units + "\n    </body>\n  </file>\n</xliff>\n";

        internal static String Unit(String id, String source, String target) =>
            $"      <trans-unit id=\"{id}\">\n        <source>{source}</source>\n        <target>{target}</target>\n      </trans-unit>";

        [Fact]
        public void XliffFileIsReadIntoTheDictionary()
        {
            var directory = NewDirectory();
            var filePath = Path.Combine(directory, "de.xlf");
            File.WriteAllText(filePath, Xliff("de",
                Unit("Save", "Save", "Speichern") + "\n"
                + Unit("Fish&amp;Chips", "Fish &amp; Chips", "Fisch &amp; Pommes") + "\n"
                + "<trans-unit id=\"Open\"><source>Open</source><target>Öffnen</target></trans-unit>\n"
                + "<trans-unit id=\"Back\"><target>Zurück</target><source>Back</source></trans-unit>\n"
                + Unit("Empty", "Empty", "")));

            var dictionary = new XliffDictionary().ReadFile(filePath);

            Assert.Equal(3, dictionary.Count);
            Assert.Equal("Speichern", dictionary["Save"]);
            Assert.Equal("Fisch & Pommes", dictionary["Fish&Chips"]);
            Assert.Equal("Öffnen", dictionary["Open"]);
            Assert.Equal("Back", dictionary["Back"]);
            Assert.Equal("Empty", dictionary["Empty"]);

            var noBody = Path.Combine(directory, "nobody.xlf");
            File.WriteAllText(noBody, "<xliff version=\"1.2\"><file original=\"de\"></file></xliff>");
            Assert.Throws<InvalidOperationException>(() => XliffDictionary.EnumerateFile(noBody).ToList());
        }

        [Fact]
        public void XliffFileWriterOutputIsReadBackByXliffDictionary()
        {
            var directory = NewDirectory();
            var path = XliffFileWriter.CreateXliffFilePath(Path.Combine(directory, "out"), "Demo", PluginImageSize.Width90, useFakeLanguage: true);
            Assert.Equal(Path.Combine(directory, "out", "Demo_Width90_" + LocalizationEngine.FakeLanguage + ".xliff"), path);

            using (var writer = new XliffFileWriter("Demo", path, true))
            {
                writer.WriteStartSection("Demo");
                writer.WriteGeneralStrings();
                writer.WriteModeNames(new[] { new PluginMode { Name = "Edit", DisplayName = "Edit mode", Description = "Changes things" }, null });
                writer.WriteGroupNames(new[] { "Audio & Video", "", "Edit mode" });
                writer.WriteResourceStrings(typeof(LocalizationTests).Assembly, "Demo");
                writer.WriteEndSection();
            }

            var dictionary = new XliffDictionary().ReadFile(path);
            Assert.Equal(5, dictionary.Count);
            Assert.Equal("}0{ teseR", dictionary["Demo___General___" + LocalizationEngine.ResetDisplayNameTemplate]);
            Assert.Equal("edom tidE", dictionary["Demo___Modes___Edit"]);
            Assert.Equal("sgniht segnahC", dictionary["Demo___ModeNames___Edit"]);
            Assert.Equal("oediV & oiduA", dictionary["Demo___Groups___" + XliffFileWriter.CreateStringHash("Audio & Video")]);
            Assert.Equal("emoclew & olleH", dictionary["Demo___Resources___Greeting"]);

            // Without the fake language the targets are empty, so nothing reads back as translated.
            path = XliffFileWriter.CreateXliffFilePath(directory, "Plain");
            using (var writer = new XliffFileWriter("Plain", path))
            {
                writer.WriteStartSection("Plain");
                writer.WriteGeneralStrings();
                writer.WriteEndSection();
            }

            Assert.Equal(0, new XliffDictionary().ReadFile(path).Count);
            Assert.Contains("<source>Reset {0}</source>", File.ReadAllText(path));
        }

        [Fact]
        public void CacheFileHeaderIsChecked()
        {
            var directory = NewDirectory();
            var path = Path.Combine(directory, "sub", "cache.dic");
            using (var writer = new FastDictionaryFileWriter())
            {
                Assert.True(writer.Create(path));
                Assert.True(writer.Add("Save", "Speichern"));
                Assert.True(writer.Add("Empty", null));
                Assert.True(writer.Close());
            }

            using (var reader = new FastDictionaryFileReader())
            {
                Assert.True(reader.Open(path));
                Assert.Equal(2u, reader.Count);
                Assert.True(reader.TryGetString("Save", out var value));
                Assert.Equal("Speichern", value);
                Assert.True(reader.TryGetString("Empty", out value));
                Assert.Equal("", value);
                Assert.False(reader.TryGetString("Other", out _));
            }

            var good = File.ReadAllBytes(path);
            void Check(Boolean expected, Action<Byte[]> damage, Int32 extra = 0)
            {
                var bytes = good.Concat(new Byte[extra]).ToArray();
                damage(bytes);
                File.WriteAllBytes(path, bytes);
                Assert.Equal(expected, FastDictionaryFile.Test(path));
            }

            Check(true, b => { });
            Check(false, b => b[Knuth.HardDriveBlockSize - 1] = 0);
            Check(false, b => b[Knuth.HardDriveBlockSize - 2] = 0);
            Check(false, b => b[0] ^= 1);
            Check(false, b => b[Knuth.HardDriveBlockSize + 9] ^= 1);
            Check(false, b => { }, 1);
            File.WriteAllBytes(path, good.Take(Knuth.HardDriveBlockSize - 1).ToArray());
            Assert.False(FastDictionaryFile.Test(path));

            using (var writer = new FastDictionaryFileWriter())
            {
                Assert.True(writer.Create(path));
                Assert.True(writer.Close());
            }

            Assert.True(FastDictionaryFile.Test(path));
            using (var reader = new FastDictionaryFileReader())
            {
                Assert.False(reader.Open(path));
            }
        }

        [Fact]
        public void TypelibValuesSurviveAReopenUntilCleared()
        {
            foreach (var count in new[] { 1, 2, 3, 5 })
            {
                // A bare name, as callers give it: the store keeps it in the typelibs folder of the data folder.
                var name = "store" + count + "-" + Guid.NewGuid().ToString("N");
                var dictionary = new TypelibDictionary(name);
                for (var i = 0; i < count; i++)
                {
                    dictionary.SetValue("Key" + i, new Byte[] { (Byte)i, 7, 8 });
                }

                Assert.True(dictionary.Write());

                var reopened = new TypelibDictionary(name);
                Assert.Equal(count, reopened.Read());
                Assert.Equal(new Byte[] { 0, 7, 8 }, reopened.GetValue("key0"));
                Assert.Equal(new Byte[] { (Byte)(count - 1), 7, 8 }, reopened.GetValue("KEY" + (count - 1)));
                reopened.Clear();
                Assert.Equal(0, new TypelibDictionary(name).Read());
            }
        }
    }
}
