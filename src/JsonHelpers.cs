namespace Zalbevan
{
    using System;
    using Newtonsoft.Json;

    public static class JsonHelpers
    {
        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);

        /// <summary>Reads the JSON as a T; false (logged) when it cannot be read.</summary>
        public static Boolean TryDeserializeAnyObject<T>(String json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return value != null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot read JSON as {typeof(T).Name}");
                value = default;
                return false;
            }
        }
    }
}
