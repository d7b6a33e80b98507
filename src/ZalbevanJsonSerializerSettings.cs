namespace Zalbevan
{
    using Newtonsoft.Json;

    /// <summary>The serializer settings of the program's JSON messages; subclasses adjust them.</summary>
    public class ZalbevanJsonSerializerSettings : JsonSerializerSettings
    {
        public ZalbevanJsonSerializerSettings()
        {
            this.TypeNameHandling = TypeNameHandling.None;
        }
    }
}
