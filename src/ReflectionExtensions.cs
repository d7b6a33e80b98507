namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>Reading an assembly's embedded resources.</summary>
    public static class ReflectionExtensions
    {
        /// <summary>The embedded resource of that full name, or null.</summary>
        public static Stream GetStream(this Assembly assembly, String resourceName) => assembly.GetManifestResourceStream(resourceName);

        /// <summary>The full name of the first embedded resource whose name contains the text, or null.</summary>
        public static String FindFile(this Assembly assembly, String namePart) => assembly.GetManifestResourceNames().FirstOrDefault(name => name.ContainsNoCase(namePart));
    }
}
