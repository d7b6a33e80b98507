namespace Zalbevan
{
    using System;
    using System.Reflection;

    public static class ObjectExtensions
    {
        /// <summary>Returns the value; throws when it is null.</summary>
        public static T CheckNullArgument<T>(this T value, String argumentName) => value == null ? throw new ArgumentNullException(argumentName) : value;

        /// <summary>The module file name of the assembly, such as "Foo.dll".</summary>
        public static String GetModuleName(this Assembly assembly) => assembly.ManifestModule.Name;
    }
}
