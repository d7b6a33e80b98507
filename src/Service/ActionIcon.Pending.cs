/*
 * Until the images part brings src/Service/ActionIcon.cs into the build, this holds the one member
 * PluginContext calls; remove it (and its README line) when ActionIcon.cs comes in.
 */
namespace Zalbevan.Service
{
    using System;
    using Newtonsoft.Json.Linq;

    public class ActionIcon
    {
        /// <summary>True when the text is an ActionIcon JSON object.</summary>
        public static Boolean TryParse(String jsonString, out ActionIcon actionIcon)
        {
            actionIcon = null;
            try
            {
                if (JToken.Parse(jsonString) is JObject)
                {
                    actionIcon = new ActionIcon();
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }

            return actionIcon != null;
        }
    }
}
