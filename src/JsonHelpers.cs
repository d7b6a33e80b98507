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
    }
}
