/*
 * JSON reading and writing with one set of settings: enums are written as their names, so that
 * readers that match names (JsonSubtypes discriminators) can read the files back.
 */
namespace Zalbevan
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public static class JsonHelpers
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
        };

        public static Boolean SerializeAnyObjectToFile(Object value, String filePath)
        {
            try
            {
                return IoHelpers.WriteTextFile(filePath, JsonConvert.SerializeObject(value, Settings));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot write JSON file '{filePath}'");
                return false;
            }
        }

        public static Boolean TryDeserializeAnyObjectFromFile<T>(String filePath, out T value)
        {
            value = default;
            var json = IoHelpers.FileExists(filePath) ? IoHelpers.ReadTextFile(filePath) : null;
            return json != null && TryDeserializeAnyObject(json, out value);
        }

        /// <summary>False when the text is not JSON of the type, or is JSON null.</summary>
        public static Boolean TryDeserializeAnyObject<T>(String json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, Settings);
                return value != null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read JSON as {typeof(T).Name}");
                value = default;
                return false;
            }
        }

        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);
    }
}
