namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>Paths of the program's Windows executables.</summary>
    public static class Win32Helpers
    {
        /// <summary>The service tool: LPTools\LPToolsCLI.exe in the parent of the binary folder, where ServiceTool looks for its bundle off Windows.</summary>
        public static String GetZalbevanServiceToolFilePath() => Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory().TrimEnd(Path.DirectorySeparatorChar)), "LPTools", "LPToolsCLI.exe");
    }
}
