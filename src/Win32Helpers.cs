/*
 * The Windows side of starting the back end: the service program and its tool are executables
 * beside the program's own binaries.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    public static class Win32Helpers
    {
        public static String GetZalbevanServiceFileName() => Path.Combine(Helpers.GetZalbevanBinaryDirectory(), "Zalbevan.Service.exe");

        public static String GetZalbevanServiceToolFilePath() => Path.Combine(Helpers.GetZalbevanBinaryDirectory(), "Zalbevan.ServiceTool.exe");

        public static Boolean StartZalbevanExecutable(String filePath, String parameters) => Helpers.StartProcess(filePath, parameters, true);
    }
}
