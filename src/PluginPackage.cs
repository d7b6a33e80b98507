namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>Where an installed plugin's package keeps its files, and the names of its default profiles.</summary>
    public class PluginPackage
    {
        public const String ProfileFileExtension = ".lp5";

        public PluginPackage(String pluginMetadataDirectoryPath) => this.PluginMetadataDirectoryPath = pluginMetadataDirectoryPath;

        public String PluginMetadataDirectoryPath { get; }

        /// <summary>File name endings of a default profile, the most specific first: the named one for the device, any for the device, any.</summary>
        public static IEnumerable<String> EnumerateProfileFileNames(DeviceType deviceType, String profileName = null)
        {
            if (!String.IsNullOrEmpty(profileName))
            {
                yield return $"{profileName}.{deviceType}{ProfileFileExtension}";
            }

            yield return $".{deviceType}{ProfileFileExtension}";
            yield return ProfileFileExtension;
        }
    }
}
