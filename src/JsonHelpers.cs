namespace Zalbevan
{
    using System;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>Reads and writes objects as JSON text or files; the Try and file forms log failures instead of throwing.</summary>
    public static class JsonHelpers
    {
        public static String SerializeAnyObject(Object value) => JsonConvert.SerializeObject(value);

        public static Boolean TryDeserializeAnyObject<T>(String json, out T value)
        {
            value = default;
            if (String.IsNullOrEmpty(json))
            {
                return false;
            }

            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Cannot read JSON as {typeof(T).Name}", ex);
                return false;
            }
        }

        public static Boolean SerializeAnyObjectToFile(Object value, String filePath)
        {
            try
            {
                return IoHelpers.EnsureFileDirectoryExists(filePath) && IoHelpers.WriteTextFile(filePath, JsonConvert.SerializeObject(value, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Cannot write JSON file '{filePath}'", ex);
                return false;
            }
        }

        public static Boolean TryDeserializeAnyObjectFromFile<T>(String filePath, out T value)
        {
            value = default;
            return IoHelpers.FileExists(filePath) && TryDeserializeAnyObject(IoHelpers.ReadTextFile(filePath), out value);
        }
    }
}
