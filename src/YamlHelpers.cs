/*
 * YAML reading and writing over YamlDotNet: keys are the property names as they are (PascalCase),
 * and keys a class does not have are skipped.
 */
namespace Zalbevan
{
    using System;
    using YamlDotNet.Serialization;

    public static class YamlHelpers
    {
        public static Boolean TryDeserialize<T>(String yaml, out T value)
        {
            try
            {
                value = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<T>(yaml ?? String.Empty);
                return value != null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cannot read YAML");
                value = default;
                return false;
            }
        }

        public static Boolean TrySerialize<T>(T value, out String yaml)
        {
            try
            {
                yaml = new SerializerBuilder().Build().Serialize(value);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Cannot write YAML");
                yaml = null;
                return false;
            }
        }
    }
}
