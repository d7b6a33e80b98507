/*
 * The program's JSON settings for Newtonsoft.Json: the common base that the message and web
 * socket serializers derive from, and the variant that also reads objects whose setters are not
 * public.
 */
namespace Zalbevan
{
    using System;
    using System.Reflection;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class ZalbevanJsonSerializerSettings : JsonSerializerSettings
    {
        public ZalbevanJsonSerializerSettings()
        {
            this.TypeNameHandling = TypeNameHandling.None;
        }
    }

    public class AnyObjectJsonSerializerSettings : ZalbevanJsonSerializerSettings
    {
        public AnyObjectJsonSerializerSettings()
        {
            this.ContractResolver = new AnyObjectJsonContractResolver();
        }
    }

    /// <summary>Fills every property that has a setter, public or not, so any object can be read back.</summary>
    public class AnyObjectJsonContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (!property.Writable && member is PropertyInfo propertyInfo && propertyInfo.GetSetMethod(true) != null)
            {
                property.Writable = true;
            }

            return property;
        }
    }
}
