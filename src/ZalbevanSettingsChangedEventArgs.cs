namespace Zalbevan
{
    using System;

    /// <summary>
    /// Zalbevan settings change event arguments.
    /// </summary>
    public class ZalbevanSettingsChangedEventArgs : EventArgs
    {
        /// <summary>Changed setting's key</summary>
        public String Key { get; }

        /// <summary>Changed settings's section</summary>
        public String Section { get; }

        /// <summary>Changed setting's name</summary>
        public String Name { get; }

        /// <summary>Changed setting's new value</summary>
        public String NewValue { get; }

        /// <summary>Default constructor</summary>
        public ZalbevanSettingsChangedEventArgs(String key, String section, String name, String newValue)
        {
            this.Key = key;
            // Section is null when the setting was set without a section, and Key then starts with
            // a backslash.
            this.Section = section;
            this.Name = name;
            // NewValue is null when the setting was removed.
            this.NewValue = newValue;
        }
    }
}
