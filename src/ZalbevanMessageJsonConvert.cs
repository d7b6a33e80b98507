namespace Zalbevan
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// When exchanging messages between server and plugin, serialization should use this JsonConvert wrapper.
    /// </summary>
    public static class ZalbevanMessageJsonConvert
    {
        /// <summary>
        /// Message settings that add a contract resolver and turn off type-name handling, so the
        /// JSON never carries $type information.
        /// </summary>
        public class ZalbevanMessageJsonSerializerSettings : ZalbevanJsonSerializerSettings
        {
            /// <summary>
            /// A single shared instance is created on first use and reused for every message.
            /// </summary>
            private static readonly Lazy<ZalbevanMessageJsonSerializerSettings> _instance = new Lazy<ZalbevanMessageJsonSerializerSettings>();
            public static JsonSerializerSettings Instance => _instance.Value;

            public ZalbevanMessageJsonSerializerSettings()
            {
                this.ContractResolver = new AnyObjectJsonContractResolver();
                this.TypeNameHandling = TypeNameHandling.None;
            }
        }

        /// <summary>
        /// The serialization which happens for <see cref="IMessage"/> objects
        /// </summary>
        /// <param name="value">Value to serialize</param>
        /// <returns>Json, or throws exception if was not possible</returns>
        public static String SerializeMessage(Object value) => JsonConvert.SerializeObject(value, ZalbevanMessageJsonSerializerSettings.Instance);

        /// <summary>
        /// Returns false and a null string instead of throwing; the failure is logged as a warning.
        /// </summary>
        public static Boolean TrySerializeMessage(Object value, out String jsonString)
        {
            var succeeded = false;
            try
            {
                jsonString = ZalbevanMessageJsonConvert.SerializeMessage(value);
                succeeded = true;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Error serializing value - make sure was marked SupportedCircularReferenceTypesAttribute");
                jsonString = null;
            }
            return succeeded;
        }

        /// <summary>
        /// The deserialization which happens for <see cref="IMessage"/> objects
        /// </summary>
        /// <typeparam name="T">Type to deserialize</typeparam>
        /// <param name="jsonString">JSON to deserialize</param>
        /// <returns>Object, or throws exception if was not possible</returns>
        public static T DeserializeMessage<T>(String jsonString) => JsonConvert.DeserializeObject<T>(jsonString, ZalbevanMessageJsonSerializerSettings.Instance);

        /// <summary>
        /// Returns false and the default of T instead of throwing, and logs the raw JSON text with
        /// the error.
        /// </summary>
        public static Boolean TryDeserializeMessage<T>(String jsonString, out T value)
        {
            var succeeded = false;
            try
            {
                value = ZalbevanMessageJsonConvert.DeserializeMessage<T>(jsonString);
                succeeded = true;
            }
            catch (Exception e)
            {
                // The doubled braces write literal braces around the JSON inside the interpolated
                // string.
                Tracer.Error(e, $"Error deserializing message {{{jsonString}}}");
                value = default;
            }
            return succeeded;
        }
    }
}
