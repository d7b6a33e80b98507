/*
 * Test packages: the test plugin packed with its metadata, hash file, signature and key id, signed
 * with a key pair the tests make; the cloud stand-in serves the public half, and the in-process
 * tests point the service code at it.
 */
namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text.Json;
    using Zalbevan.Service;
    using Zalbevan.Stubs;

    public static class PluginPackages
    {
        public const String KeyId = "plugin-tests";

        public const String PluginFileName = "Zalbevan.TestPlugin.dll";

        private static readonly Lazy<CloudServer> _cloud = new Lazy<CloudServer>(() =>
        {
            var cloud = StartCloud(NewDirectory());
            ServiceHelpers.SetMarketplaceUrlFromClient(cloud.BaseUrl);
            return cloud;
        });

        public static ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        /// <summary>The stand-in the in-process tests verify against (started on first use).</summary>
        public static CloudServer Cloud => _cloud.Value;

        public static String NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>A cloud stand-in serving the public key of Key.</summary>
        public static CloudServer StartCloud(String directory)
        {
            var cloud = new CloudServer(directory);
            var point = Key.ExportParameters(false).Q;
            var jwks = new { keys = new[] { new { kty = "EC", crv = "P-256", kid = KeyId, x = Base64Url(point.X), y = Base64Url(point.Y) } } };
            File.WriteAllText(cloud.PublicKeysFilePath, JsonSerializer.Serialize(jwks));
            cloud.Start();
            return cloud;
        }

        /// <summary>The package folder: metadata, the plugin and (when signed) the hash file, its signature and key id.</summary>
        public static String BuildDirectory(String directory, String name, String moreYaml = "", Boolean sign = true, String pluginFileName = PluginFileName, ECDsa key = null)
        {
            Directory.CreateDirectory(Path.Combine(directory, "metadata"));
            File.WriteAllText(Path.Combine(directory, "metadata", "metadata.yaml"),
                $"Type: plugin\nName: {name}\nDisplayName: {name} plugin\nVersion: 1.0\nAuthor: Tests\nPluginFileName: {pluginFileName}\nPluginFolderMac: /\n{moreYaml}");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "TestPlugin", PluginFileName), Path.Combine(directory, pluginFileName));
            if (sign)
            {
                var entries = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Select(f => new
                {
                    FileName = Path.GetRelativePath(directory, f).Replace('\\', '/'),
                    FileSize = new FileInfo(f).Length,
                    HashBytes = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(f))),
                }).ToList();
                var hashFilePath = LibraryPackageHashFile.GetHashFilePath(directory);
                SimpleEncryption.WriteToFile(JsonSerializer.Serialize(new { HashFormat = "SHA256", FileEntries = entries }), hashFilePath, 0xb6);
                var signature = (key ?? Key).SignHash(SHA256.HashData(File.ReadAllBytes(hashFilePath)), DSASignatureFormat.Rfc3279DerSequence);
                File.WriteAllText(hashFilePath + ".sig", Convert.ToHexString(signature));
                File.WriteAllText(hashFilePath + ".key", KeyId + "\n");
            }

            return directory;
        }

        /// <summary>The package file (a zip of BuildDirectory); alter changes the folder after signing.</summary>
        public static String Build(String workDirectory, String name, String moreYaml = "", Boolean sign = true, Action<String> alter = null, ECDsa key = null)
        {
            var stage = BuildDirectory(Path.Combine(workDirectory, Guid.NewGuid().ToString("N")), name, moreYaml, sign, PluginFileName, key);
            alter?.Invoke(stage);
            var packageFilePath = stage + ".lplug4";
            ZipFile.CreateFromDirectory(stage, packageFilePath);
            Directory.Delete(stage, true);
            return packageFilePath;
        }

        private static String Base64Url(Byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
