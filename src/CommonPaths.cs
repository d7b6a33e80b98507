namespace Zalbevan
{
    using System;

    /// <summary>Folder names and tags of the program's data.</summary>
    public static class CommonPaths
    {
        /// <summary>The prefix of an application name made from a plugin name (five lowercase characters).</summary>
        public const String AppRegistryTag = "zapp-";

        public const String DataPluginsDir = "PluginData";
    }
}
