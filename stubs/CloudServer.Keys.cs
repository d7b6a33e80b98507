/*
 * Stand-in for the cloud's package key server: serves the JSON web key set of the keys that sign
 * library packages from the file library-package-public-keys.json in the data folder, which a
 * test or run puts there (only public keys). No file, no keys: 404.
 */
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;

    public sealed partial class CloudServer
    {
        public const String PublicKeysFileName = "library-package-public-keys.json";

        public String PublicKeysFilePath => Path.Combine(this.DataDirectory, PublicKeysFileName);

        partial void MapKeyRoutes() => this.Map("GET", "/marketplace/storage/library-package-public-keys", (context, match) =>
        {
            if (!File.Exists(this.PublicKeysFilePath))
            {
                return 404;
            }

            Reply(context, "application/json", File.ReadAllText(this.PublicKeysFilePath));
            return 200;
        });
    }
}
