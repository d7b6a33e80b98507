namespace Zalbevan
{
    using System;

    public sealed partial class XliffFileWriter
    {
        /// <summary>The folder in the data folder that CreateXliffDirectoryPath names (with its extension).</summary>
        public const String XliffDirectoryName = "Plugin Localization Project";

        /// <summary>The extension of the files CreateXliffFilePath names, with its dot.</summary>
        public const String XliffFileExtension = ".xliff";
    }
}
