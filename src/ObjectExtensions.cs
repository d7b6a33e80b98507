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

        /// <summary>Calls the instance method of that name and argument count (public or not, also of a base class); false when it is missing or throws.</summary>
        public static Boolean TryInvokeMethod(this Object obj, String methodName, params Object[] parameters) => obj.TryInvokeMethod(methodName, out Object _, parameters);

        /// <summary>As TryInvokeMethod, and gives the method's result; false also when the result is not a T.</summary>
        public static Boolean TryInvokeMethod<T>(this Object obj, String methodName, out T result, params Object[] parameters)
        {
            result = default;
            var method = obj?.GetType().GetMethodInfo(methodName, parameters?.Length ?? 0);
            if (method == null)
            {
                return false;
            }

            try
            {
                var returned = method.Invoke(obj, parameters);
                if (returned is T value)
                {
                    result = value;
                    return true;
                }

                return returned == null && method.ReturnType == typeof(void);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex.InnerException ?? ex, $"Method {methodName} of {obj.GetType().FullName} failed");
                return false;
            }
        }

        /// <summary>Sets a property by name, also through a non-public setter of a base class.</summary>
        public static Boolean SetPropertyValue(this Object obj, String propertyName, Object value)
        {
            for (var type = obj?.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (property?.SetMethod != null)
                {
                    property.SetValue(obj, value);
                    return true;
                }
            }

            return false;
        }
    }
}
