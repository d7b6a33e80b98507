namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;

    /// <summary>Finding classes and methods by name, and where an assembly was loaded from.</summary>
    public static class ReflectionExtensions
    {
        /// <summary>The concrete classes of the assembly that derive from a class of that full or short name.</summary>
        public static IList<Type> GetClasses(this Assembly assembly, String baseClassName) =>
            assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.IsInheritedFrom(baseClassName)).ToList();

        /// <summary>True when a base class (not the type itself) has that full or short name.</summary>
        public static Boolean IsInheritedFrom(this Type type, String baseClassName)
        {
            for (var baseType = type?.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.FullName == baseClassName || baseType.Name == baseClassName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The instance method of that name and parameter count, public or not, declared on the type or a base class.</summary>
        public static MethodInfo GetMethodInfo(this Type type, String methodName, Int32 parameterCount)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameterCount);
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>The folder the assembly was loaded from; the program's folder for an assembly loaded from memory.</summary>
        public static String GetFilePath(this Assembly assembly) =>
            String.IsNullOrEmpty(assembly.Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(assembly.Location);

        /// <summary>The file the assembly was loaded from (for a plugin, the file its load context read), or null for other assemblies loaded from memory.</summary>
        public static String GetFilePathName(this Assembly assembly) => assembly == null ? null
            : !String.IsNullOrEmpty(assembly.Location) ? assembly.Location : (AssemblyLoadContext.GetLoadContext(assembly) as PluginAssemblyLoadContext)?.GetFilePathName(assembly);

        /// <summary>The embedded resource of that full name, or null.</summary>
        public static Stream GetStream(this Assembly assembly, String resourceName) => assembly.GetManifestResourceStream(resourceName);

        /// <summary>The full name of the first embedded resource whose name contains the text, or null.</summary>
        public static String FindFile(this Assembly assembly, String namePart) => assembly.GetManifestResourceNames().FirstOrDefault(name => name.ContainsNoCase(namePart));
    }
}
