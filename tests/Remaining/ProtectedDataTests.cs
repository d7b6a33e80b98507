namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using Zalbevan.Service;
    using Xunit;

    public class ProtectedDataTests
    {
        private static readonly Byte[] Entropy = Encoding.UTF8.GetBytes("test entropy");

        private static String NewFilePath() => Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"), "protected.bin");

        [Fact]
        public void AProtectedDictionaryIsWrittenAndReadBack()
        {
            var path = NewFilePath();
            var written = new ProtectedDictionaryNoCase<String>(path, Entropy);
            written.SetValue("Token", "secret value");
            written.SetValue("User", "someone");
            Assert.DoesNotContain("secret value", File.ReadAllText(path));

            var read = new ProtectedDictionaryNoCase<String>(path, Entropy);
            Assert.True(read.Load());
            Assert.Equal("secret value", read.GetValue("TOKEN"));
            Assert.Equal(new[] { "Token", "User" }, read.GetKeys());

            read.RemoveValue("token");
            read.RemoveValue("user");
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ADamagedFileReadsNothing()
        {
            var path = NewFilePath();
            var written = new ProtectedDictionaryNoCase<Int32>(path, Entropy);
            written.SetValue("Port", 8080);

            var text = File.ReadAllText(path);
            File.WriteAllText(path, text.Substring(0, 40) + (text[40] == 'A' ? 'B' : 'A') + text.Substring(41));
            var damaged = new ProtectedDictionaryNoCase<Int32>(path, Entropy);
            Assert.False(damaged.Load());
            Assert.Equal(-1, damaged.GetValue("Port", -1));

            Assert.Null(ProtectedDataHelper.ReadFromFile<DictionaryNoCase<Int32>>(path + ".missing", Entropy));
            Assert.Null(ProtectedDataHelper.Unprotect(Encoding.UTF8.GetBytes("not protected"), Entropy));
        }
    }
}
