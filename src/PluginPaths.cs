namespace Zalbevan
{
    using System;

    /// <summary>File and folder names of the program's data.</summary>
    public static class PluginPaths
    {
        public const String ZalbevanSettingsFileExtension = "ini";

        public const String ZalbevanSettingsFileName = "Zalbevan." + ZalbevanSettingsFileExtension;
    }
}
