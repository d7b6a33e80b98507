/*
 * Keeps settings in an in-memory, case-insensitive sorted map of "Section.Name" keys and mirrors
 * that map to a text file of "Section.Name=Value" lines. A constructor works out the file path,
 * keeps the file open for the object's lifetime and loads every valid line into the map. The typed
 * Get overloads all pass through the string Get, and the typed Set overloads through the string
 * Set. Each real change rewrites the whole file through Save and raises SettingChanged with an
 * ZalbevanSettingsChangedEventArgs. Get, Set and Remove lock the map itself, and the most recently
 * opened object becomes the shared Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;



// Handles persistent key-value storage by storing the values in a plain text file. The file is opened when ZalbevanSettings object is constructed
// and closed when the object is destroyed. This guards the file from being written by other processes. Typically a plugin stores its own settings so
// that the settings file name is based on the file name of the assembly.
// 
// To save plugin settings for your plugin do following:
//      using Zalbevan;
//
//      var settings = new ZalbevanSettings(this.GetType().Assembly);
//      settings.Set("key", "value");
//      settings.Dispose();


// To read plugin settings do following:
//      using Zalbevan;
//
//		var settings = new ZalbevanSettings(this.GetType().Assembly);
//      var value = settings.Get("key", "default value");
//      settings.Dispose();


namespace Zalbevan
{
    //////////////////////////////////////////////////////////////////////////

    // Provides access to actual settings
    public sealed class ZalbevanSettings : IDisposable
    {

        //////////////////////////////////////////////////////////////////////////

#region Settings Instance

        private static readonly Lazy<ZalbevanSettings> _instance = new Lazy<ZalbevanSettings>(() => new ZalbevanSettings());



        /// <summary>
        /// Returns the object whose Open ran last, if there is one and it has not been disposed
        /// since. Otherwise it builds the lazy
        /// default object, whose own Open then registers it as _instanceStandalone, so later reads
        /// skip the Lazy. Constructing any other ZalbevanSettings afterwards makes that object the
        /// Instance.
        /// </summary>
        public static ZalbevanSettings Instance => _instanceStandalone ?? _instance.Value;

#endregion

#region Constants

        /// <summary>
        /// Section used by MakeKey when a caller passes a null section, so Get("Width", 0) reads
        /// the key "Region.Width".
        /// </summary>
        public const string RegionSettingKeyName = "Region";

        /// <summary>
        /// Set by every Open, including one whose file failed to open, and read first by Instance.
        /// </summary>
        private static ZalbevanSettings _instanceStandalone = null;

#endregion

        //////////////////////////////////////////////////////////////////////////



#region Properties and Members

        public string FilePath => this._file?.Name;

        /// <summary>
        /// Null when opening failed or after Dispose. Save then only logs, so changes stay in
        /// memory.
        /// </summary>
        private FileStream _file;

        /// <summary>
        /// OrdinalIgnoreCase makes "region.width" and "Region.Width" the same key. Sorted
        /// enumeration keeps each section's keys next to each other, which is what lets Save group
        /// them. The map also serves as the lock object.
        /// </summary>
        private readonly SortedDictionary<string, string> _currentSettings = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

#endregion

        //////////////////////////////////////////////////////////////////////////



#region Events

        public event EventHandler<ZalbevanSettingsChangedEventArgs> SettingChanged;

#endregion

        //////////////////////////////////////////////////////////////////////////



#region Construction and Destruction


        public ZalbevanSettings() => this.Open(PluginPaths.ZalbevanSettingsFileName, null);



        /// <summary>
        /// The module file name gives both the settings file name and a directory named after the
        /// module. The key prefix is not affected, so keys still default to the "Region" section.
        /// </summary>
        public ZalbevanSettings(Assembly assembly)
        {
            // For a module named "Foo.dll", section becomes "Foo" and the file is "Foo" with the
            // settings extension.
            var moduleFileName = assembly.GetModuleName();

            var settingsFileName = Path.ChangeExtension(moduleFileName, PluginPaths.ZalbevanSettingsFileExtension);

            var section = Path.GetFileNameWithoutExtension(moduleFileName);

            this.Open(settingsFileName, section);
        }



        /// <summary>
        /// Uses the given path as is, without the data-directory lookup of the other constructors.
        /// </summary>
        public ZalbevanSettings(string filePath) => this.Open(filePath);



        private void Open(string fileName, string section)
        {
            // A null or empty section keeps the file in the data directory. Otherwise the file
            // goes into a folder named after the section, placed inside the directory that
            // Path.GetDirectoryName returns for the data directory.
            var filePath = Path.Combine(string.IsNullOrEmpty(section) ? Helpers.GetZalbevanDataDirectory() : Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanDataDirectory()), section), fileName);

            this.Open(filePath);
        }



        private void Open(string filePath)
        {
            try
            {
                Tracer.Trace("Opening Zalbevan settings file \"" + filePath + "\"...");

                IoHelpers.EnsureFileDirectoryExists(filePath);

                // OpenOrCreate creates a missing file, so Load always finds one. FileShare.Read
                // lets others read the file while this handle is the only writer.
                this._file = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception ex)
            {
                // Open failures are only logged. The object still works in memory, and Load still
                // runs.
                Tracer.Error(ex, "Failed to open Zalbevan settings file");

                this._file = null;
            }

            ZalbevanSettings._instanceStandalone = this;

            // Load reads through its own stream and never through _file.
            this.Load(filePath);
        }



        public void Dispose()
        {
            // After this, Save finds _file null and writes nothing, although Get and Set keep
            // working on the map.
            this._file?.Close();

            this._file?.Dispose();

            this._file = null;

            if (ZalbevanSettings._instanceStandalone == this)
            {
                ZalbevanSettings._instanceStandalone = null;
            }
        }

#endregion

        //////////////////////////////////////////////////////////////////////////



#region Read

        public string Get(Enum enumValue, string defaultValue, string section = null)
        {
            return this.Get(enumValue.ToString(), defaultValue, section);
        }



        public string Get(string name, string defaultValue, string section = null)
        {
            lock (this._currentSettings)
            {
                var key = this.MakeKey(name, section);

                // A missing key returns defaultValue. A stored key with its value always comes
                // back as stored, whatever the default.
                return this._currentSettings.TryGetValue(key, out var value) ? value : defaultValue;
            }
        }



        public int Get(Enum enumValue, int defaultValue, string section = null)
        {
            return this.Get(enumValue.ToString(), defaultValue, section);
        }



        public int Get(string name, int defaultValue, string section = null)
        {
            var value = this.Get(name, (string)null, section);

            // Empty or unparsable text falls back, so a stored "abc" with default 5 returns 5.
            return string.IsNullOrEmpty(value) || !int.TryParse(value, out var intValue) ? defaultValue : intValue;
        }



        public bool Get(Enum enumValue, bool defaultValue, string section = null)
        {
            return this.Get(enumValue.ToString(), defaultValue, section);
        }



        public bool Get(string name, bool defaultValue, string section = null)
        {
            var value = this.Get(name, (string)null, section);

            // bool.TryParse accepts "True" or "false" in any letter case, matching the
            // "True"/"False" that Set(bool) writes.
            return string.IsNullOrEmpty(value) || !bool.TryParse(value, out var boolValue) ? defaultValue : boolValue;
        }



        public T Get<T>(Enum enumValue, T defaultValue, string section = null) where T: struct, IConvertible
        {
            return this.Get<T>(enumValue.ToString(), defaultValue, section);
        }



        public T Get<T>(string name, T defaultValue, string section = null) where T: struct, IConvertible
        {
            var valueStr = this.Get(name, (string)null, section);

            var value = default(T);

            // The parsed value is used only when TryGetEnumValue reports success. Otherwise the
            // default is returned.
            return string.IsNullOrEmpty(valueStr) || !valueStr.TryGetEnumValue<T>(ref value) ? defaultValue : value;
        }



        public string[] GetArray(Enum enumValue, string section = null)
        {
            return this.GetArray(enumValue.ToString(), section);
        }



        /// <summary>
        /// A missing key gives an empty array rather than null. Splitting is done by SplitCsv with
        /// '&gt;' and '?' as separators, while Set for lists joins with '?'.
        /// </summary>
        public string[] GetArray(string name, string section = null) => this.Get(name, (string)null, section)?.SplitCsv(new char[] { '>', '?' }) ?? Array.Empty<string>();



        public IReadOnlyDictionary<string, string> GetDictionary(Enum enumValue)
        {
            return this.GetDictionary(enumValue.ToString());
        }



        public IReadOnlyDictionary<string, string> GetDictionary(string section)
        {
            // The result uses the default ordinal comparer, not the map's case-insensitive one, so
            // lookups in it are case-sensitive.
            return this.GetSection(section).ToDictionary(x => x.Key, x => x.Value);
        }



        public IEnumerable<string> GetSectionKeys(string section)
        {
            var keys = new List<string>();

            // An empty name yields just the prefix, for example "Region." for a null section.
            var keyPrefix = this.MakeKey("", section);

            // Keys matching the prefix keep everything after it, so "Region.A.B" is listed as
            // "A.B" under "Region". This loop takes the lock.
            lock (this._currentSettings)
            {
                foreach ( var pair in this._currentSettings )
                {
                    if ( pair.Key.StartsWithNoCase(keyPrefix) )
                    {
                        keys.Add(pair.Key.Substring(keyPrefix.Length));
                    }
                }
            }

            return keys;
        }



        public IEnumerable<KeyValuePair<string, string>> GetSection(string section)
        {
            foreach (var key in this.GetSectionKeys(section))
            {
                // Each value is looked up again when enumerated, so a key removed in the meantime
                // yields "" instead of failing.
                yield return new KeyValuePair<string, string>(key, this.Get(key, "", section));
            }
        }

#endregion

        //////////////////////////////////////////////////////////////////////////



#region Write

        public void Set(Enum enumValue, string value, string section = null)
        {
            this.Set(enumValue.ToString(), value, section);
        }



        public void Set(string name, string value, string section = null)
        {
            lock (this._currentSettings)
            {
                var key = this.MakeKey(name, section);

                // An unchanged value returns early, with no save and no event.
                if (this._currentSettings.TryGetValue(key, out var oldValue) && oldValue.EqualsExactly(value))
                {
                    return;
                }

                this._currentSettings[key] = value;

                Tracer.Trace($"Setting: {key} = {value}");

                // The whole file is rewritten on every change, while the lock is still held.
                this.Save();

                var handler = this.SettingChanged;

                // The event gets the full key, the section as passed (null for the default
                // section), the name and the new value.
                handler?.BeginInvoke<ZalbevanSettingsChangedEventArgs>(this, new ZalbevanSettingsChangedEventArgs(key, section, name, value));
            }
        }



        public void Set(Enum enumValue, int value, string section = null)
        {
            this.Set(enumValue.ToString(), value, section);
        }



        public void Set(string name, int value, string section = null)
        {
            this.Set(name, value.ToString(), section);
        }



        public void Set(Enum enumValue, bool value, string section = null)
        {
            this.Set(enumValue.ToString(), value, section);
        }



        public void Set(string name, bool value, string section = null)
        {
            this.Set(name, value.ToString(), section);
        }



        public void Set(Enum enumValue, IEnumerable<string> value, string section = null)
        {
            this.Set(enumValue.ToString(), value, section);
        }



        public void Set(string name, IEnumerable<string> value, string section = null)
        {
            // ["a","b"] is stored as "a?b".
            this.Set(name, string.Join('?', value), section);
        }



        public void Set(Enum enumValue, IDictionary<string, string> value)
        {
            this.Set(enumValue.ToString(), value);
        }



        /// <summary>
        /// Every pair is set on its own, so each changed pair causes its own save and its own
        /// event.
        /// </summary>
        public void Set(string section, IDictionary<string, string> value)
        {
            foreach (var pair in value)
            {
                this.Set(pair.Key, pair.Value, section);
            }
        }



        public void Remove(Enum enumValue, string section = null)
        {
            this.Remove(enumValue.ToString(), section);
        }



        public void Remove(string name, string section = null)
        {
            lock (this._currentSettings)
            {
                var key = this.MakeKey(name, section);

                if (!this._currentSettings.ContainsKey(key))
                {
                    return;
                }

                this._currentSettings.Remove(key);

                Tracer.Trace($"Removed key: {key}");

                this.Save();

                var handler = this.SettingChanged;

                // NewValue is null here, which is how subscribers can tell a removal apart.
                handler?.BeginInvoke<ZalbevanSettingsChangedEventArgs>(this, new ZalbevanSettingsChangedEventArgs(key, section, name, null));
            }
        }

#endregion

        //////////////////////////////////////////////////////////////////////////

#region Other Stuff

        private string MakeKey(string name, string section) => (section ?? ZalbevanSettings.RegionSettingKeyName) + "." + name;



        private void Load(string filePath)
        {
            try
            {
                Tracer.Trace("Loading settings...");

                // Clearing first means only the settings that parse are kept. An exception part
                // way through leaves the lines read so far.
                this._currentSettings.Clear();

                if (!IoHelpers.FileExists(filePath))
                {
                    Tracer.Warning("File doesn't exist!");

                    return;
                }

                // FileShare.ReadWrite lets this read-only stream open beside _file, which already
                // holds write access.
                using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64))
                using (var reader = new StreamReader(file))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine().Trim();

                        // Lines are trimmed, and blank lines and lines starting with "#" are
                        // skipped.
                        if (!string.IsNullOrEmpty(line) && !line.StartsWith("#"))
                        {
                            var dotIndex = line.IndexOf('.');

                            // The dot needs at least one character before it, and the first '='
                            // must come at least two characters after the dot. "Region.Width=10"
                            // passes (dot 6, '=' 12), but "Region.=5" fails because its '=' at 7
                            // is not above 7.
                            if (dotIndex > 0 && line.IndexOf('=') > dotIndex + 1)
                            {
                                // Only the first '=' splits, so later '=' characters stay in the
                                // value.
                                var pair = line.Split('=', 2);

                                var value = this.Decode(pair[1]);

                                this._currentSettings[pair[0]] = value;

                                Tracer.Trace($"Loaded setting: {pair[0]} = {value}");
                            }
                            else
                            {
                                Tracer.Error("Invalid syntax: \"" + line + "\"!");
                            }
                        }
                    }
                }

                Tracer.Trace($"Loaded {this._currentSettings.Count} settings.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to load settings!");
            }
        }



        private void Save()
        {
            try
            {
                if (this._file == null)
                {
                    Tracer.Trace("No settings file to save");

                    return;
                }

                this._file.Seek(0, SeekOrigin.Begin);
                // Truncating after the seek stops a shorter rewrite from leaving old bytes at the
                // end.
                this._file.SetLength(0);

                // leaveOpen keeps _file open after the writer is disposed, and disposing the
                // writer flushes its buffer into _file.
                using (var writer = new StreamWriter(this._file, Encoding.UTF8, 64, true))
                {
                    writer.WriteLine("#The syntax of this file is:\r\n#[Section].[Key]=[Value]");

                    var lastSection = "";
                    foreach (var pair in this._currentSettings)
                    {
                        // Format
                        var parts = pair.Key.SplitByFirst('.');
                        // Keys sorted by the map put sections together. A blank line is written
                        // each time the text before the first dot differs from the previous key's.
                        if (2 == parts.Length && lastSection != parts[0])
                        {
                            writer.WriteLine();
                            lastSection = parts[0];
                        }

                        writer.WriteLine(pair.Key + "=" + this.Encode(pair.Value ?? ""));
                    }
                }

                this._file.Flush();

                Tracer.Trace("Saved " + this._currentSettings.Count + " settings.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to save plugin settings!");
            }
        }



        private string Encode(string str)
        {
            // Carriage returns, line feeds and tabs are escaped, so each value stays on one line
            // that Load can read back and Trim does not strip. The literal
            // "[STRING_ARRAY_SEPARATOR]" is mapped to "%5B" as well.
            return str
                .Replace("\r", "%0D")
                .Replace("\n", "%0A")
                .Replace("\t", "%09")
                .Replace("[STRING_ARRAY_SEPARATOR]", "%5B");
        }



        private string Decode(string str)
        {
            // Reverses Encode, with the replacements applied in the opposite order.
            return str
                .Replace("%5B", "[STRING_ARRAY_SEPARATOR]")
                .Replace("%09", "\t")
                .Replace("%0A", "\n")
                .Replace("%0D", "\r");
        }

#endregion

    }



    //////////////////////////////////////////////////////////////////////////



    // Holds settings change event data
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

        /// <summary>
        /// Key is the full "Section.Name" string. Section is whatever the caller passed, so it can
        /// be null even though the key starts with "Region".
        /// </summary>
        public ZalbevanSettingsChangedEventArgs(string key, string section, string name, string newValue)
        {
            this._key      = key;
            this._section  = section;
            this._name     = name;
            this._newValue = newValue;
        }
    }
}
