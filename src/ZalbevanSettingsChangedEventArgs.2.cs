/*
 * Holds what ZalbevanSettings passes to SettingChanged: the combined "section|name" key, the
 * section as given (null means "App"), the name, and the new value, which is null after Remove or
 * after Set with null.
 */
namespace Zalbevan
{
    using System;

    public class ZalbevanSettingsChangedEventArgs : EventArgs
    {
        private readonly string _key;
        private readonly string _section;
        private readonly string _name;
        private readonly string _newValue;

        public string Key => this._key;

        public string Section => this._section;

        public string Name => this._name;

        public string NewValue => this._newValue;

        public ZalbevanSettingsChangedEventArgs(string key, string section, string name, string newValue)
        {
            this._key = key;
            this._section = section;
            this._name = name;
            this._newValue = newValue;
        }
    }
}
