namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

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

        /// <summary>The file the assembly was loaded from, or null for an assembly loaded from memory.</summary>
        public static String GetFilePathName(this Assembly assembly) => String.IsNullOrEmpty(assembly?.Location) ? null : assembly.Location;
    }
}
