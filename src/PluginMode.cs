namespace Zalbevan
{
    using System;

    /// <summary>A mode of a plugin: its name and the texts shown for it.</summary>
    public class PluginMode
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }
    }
}
