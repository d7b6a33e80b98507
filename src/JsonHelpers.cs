/*
 * JSON conversion that logs a failure and reports it in its result instead of throwing. No type
 * names are written or read; untyped members (Object) come back as JObject, JArray or plain values.
 */
namespace Zalbevan
{
    using System;

    using Newtonsoft.Json;

    public static class JsonHelpers
    {
        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);

        private static readonly JsonSerializerSettings AnyObjectSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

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

        /// <summary>False also for JSON "null".</summary>
        public static Boolean TryDeserializeAnyObject<T>(String json, out T value)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, AnyObjectSettings);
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

        /// <summary>Writes the value as indented JSON; false (and a log line) when that fails.</summary>
        public static Boolean SerializeAnyObjectToFile(Object value, String filePath)
        {
            try
            {
                return IoHelpers.WriteTextFile(filePath, JsonConvert.SerializeObject(value, Formatting.Indented, AnyObjectSettings));
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot write JSON file '{filePath}'");
                return false;
            }
        }

        public static Boolean TryDeserializeAnyObjectFromFile<T>(String filePath, out T value)
        {
            value = default(T);
            return IoHelpers.FileExists(filePath) && TryDeserializeAnyObject(IoHelpers.ReadTextFile(filePath), out value);
        }
    }
}
