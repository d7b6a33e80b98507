namespace Zalbevan
{
    using System;
    using Newtonsoft.Json;

    /// <summary>JSON reading over Newtonsoft.Json that logs a failure instead of throwing.</summary>
    public static class JsonHelpers
    {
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
