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

        /// <summary>A copy through JSON; asRuntimeType copies as the value's own type rather than T.</summary>
        public static T CreateDeepCopy<T>(this T value, Boolean asRuntimeType) =>
            value == null ? value : (T)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(value, JsonHelpers.Settings), asRuntimeType ? value.GetType() : typeof(T), JsonHelpers.Settings);
    }
}
