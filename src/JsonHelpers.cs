/*
 * JSON conversion that logs a failure and reports it in its result instead of throwing. No type
 * names are written or read; untyped members (Object) come back as JObject, JArray or plain values.
 * Files and the values read are handled with one set of settings: enums are written as their
 * names, so that readers that match names (JsonSubtypes discriminators) can read the files back.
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

        private static readonly JsonSerializerSettings AnyObjectSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);

        public static Boolean TrySerializeAnyObject(Object value, out String json)
        {
            try
            {
                json = JsonConvert.SerializeObject(value, AnyObjectSettings);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot serialize {value?.GetType().Name}");
                json = null;
                return false;
            }
        }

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

        /// <summary>False when the text is not JSON of the type, and also for JSON "null". Enums are read as names or numbers.</summary>
        public static Boolean TryDeserializeAnyObject<T>(String json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, Settings);
                return value != null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot deserialize {typeof(T).Name}");
                value = default(T);
                return false;
            }
        }

        public static String SerializeAnyObject(Object value) => JsonConvert.SerializeObject(value, AnyObjectSettings);
    }
}
