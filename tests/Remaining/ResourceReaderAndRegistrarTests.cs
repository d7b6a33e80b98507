namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using Zalbevan.Service;
    using Xunit;

    public class ResourceReaderAndRegistrarTests
    {
        [Fact]
        public void TheResourcesOfAnAssemblyFileAreFoundReadAndSavedWithoutLoadingIt()
        {
            var assembly = typeof(Object).Assembly;
            const String resourceName = "System.Private.CoreLib.Strings.resources";
            using var expected = new MemoryStream();
            assembly.GetManifestResourceStream(resourceName).CopyTo(expected);

            using var reader = new EmbeddedResourceReader();
            Assert.True(reader.Open(assembly.Location));
            Assert.True(reader.TryFindResourceFilePath("strings.RESOURCES", out var found));
            Assert.Equal(resourceName, found);
            Assert.True(reader.TryReadBinaryResource(found, out var bytes));
            Assert.Equal(expected.ToArray(), bytes);

            var savedPath = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N") + ".resources");
            Directory.CreateDirectory(Path.GetDirectoryName(savedPath));
            Assert.True(reader.SaveResource(found, savedPath));
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(savedPath));
            File.Delete(savedPath);
        }

        [Fact]
        public void APartialNameAMissingResourceOrAFileThatIsNoAssemblyFindsNothing()
        {
            using var reader = new EmbeddedResourceReader();
            Assert.True(reader.Open(typeof(Object).Assembly.Location));
            Assert.False(reader.TryFindResourceFilePath("trings.resources", out _));
            Assert.False(reader.TryReadBinaryResource("Strings.resources", out var bytes));
            Assert.Null(bytes);

            var notAnAssembly = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N") + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(notAnAssembly));
            File.WriteAllText(notAnAssembly, "plain text");
            using var other = new EmbeddedResourceReader();
            Assert.False(other.Open(notAnAssembly));
            Assert.False(other.TryFindResourceFilePath("Strings.resources", out _));
            File.Delete(notAnAssembly);
        }

        [Fact]
        public void TheRegistrarDeclinesOffWindows()
        {
            Assert.False(ApplicationRegistrar.Register());
            Assert.False(ApplicationRegistrar.Unregister());
            Assert.False(ApplicationRegistrar.NotifyShell());
        }
    }
}
