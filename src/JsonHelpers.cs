namespace Zalbevan
{
    using System;
    using Newtonsoft.Json;

    public static class JsonHelpers
    {
        public static String SerializeObject(Object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json);
    }
}
