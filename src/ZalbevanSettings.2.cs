namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Stores Zalbevan settings in a text file usually kept in the <see cref="Helpers.GetZalbevanDataDirectory"/>.
    /// </summary>
    /// <remarks>
    /// # Summary
    /// Zalbevan settings are stored in sections. Each setting has as name and value pair. Each setting with its section are stored as name=value pair in file in following format:
    /// 
    /// section\name=value
    /// </remarks>
    public sealed class ZalbevanSettings : IDisposable
    {
        /// <summary>Region setting name</summary>
        public const String RegionSettingKeyName = "Region";

        // Settings instance
        private static readonly Lazy<ZalbevanSettings> lazy = new Lazy<ZalbevanSettings>(() => new ZalbevanSettings());
        private static ZalbevanSettings _instance = null;

        // Settings file stream which is kept open
        private FileStream _filestream; 
        /// <summary>
        /// Keys that differ only in case are one setting. Sorting keeps keys with the same section
        /// prefix next to each other, which Save relies on to start each section with one blank
        /// line.
        /// </summary>
        private readonly SortedDictionary<String, String> settings = new SortedDictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        private EventHandler<ZalbevanSettingsChangedEventArgs> settingChangedEvent;

        /// <summary>Singleton instance of the default Zalbevan settings.</summary>
        public static ZalbevanSettings Instance
        {
            get
            {
                // Every constructor sets _instance, so this returns the most recently constructed
                // instance, including one for a plugin or an explicit file. The lazy default is
                // built only when no instance exists yet.
                return _instance ?? lazy.Value;
            }
        }

        /// <summary>The full path to the settings file in use.</summary>
        public String FilePath
        {
            get
            {
                // This is null when the file could not be opened or after Dispose.
                return this._filestream?.Name;
            }
        }

#pragma warning disable 1591 // Missing XML comment for publicly visible types or member

        /// <summary>
        /// Event which is raised when a setting has changed.
        /// </summary>
        public event EventHandler<ZalbevanSettingsChangedEventArgs> SettingChanged
        {
            add
            {
                EventHandler<ZalbevanSettingsChangedEventArgs> origHandler;
                EventHandler<ZalbevanSettingsChangedEventArgs> currHandler = this.settingChangedEvent;
                do
                {
                    origHandler = currHandler;
                    EventHandler<ZalbevanSettingsChangedEventArgs> newHandler = (EventHandler<ZalbevanSettingsChangedEventArgs>)Delegate.Combine(origHandler, value);
                    // Delegates are immutable, so the combined one is swapped in only if no other
                    // thread replaced the field since it was read. Otherwise the loop retries with
                    // the newer value.
                    currHandler = System.Threading.Interlocked.CompareExchange(ref this.settingChangedEvent, newHandler, origHandler);
                }
                while (currHandler != origHandler);
            }

            remove
            {
                EventHandler<ZalbevanSettingsChangedEventArgs> origHandler;
                EventHandler<ZalbevanSettingsChangedEventArgs> currHandler = this.settingChangedEvent;
                do
                {
                    origHandler = currHandler;
                    EventHandler<ZalbevanSettingsChangedEventArgs> newHandler = (EventHandler<ZalbevanSettingsChangedEventArgs>)Delegate.Remove(origHandler, value);
                    // This uses the same compare-and-swap retry as add, so a concurrent add or
                    // remove is never lost.
                    currHandler = System.Threading.Interlocked.CompareExchange(ref this.settingChangedEvent, newHandler, origHandler);
                }
                while (currHandler != origHandler);
            }
        }
#pragma warning restore 1591 // Missing XML comment for publicly visible types or member


        ////////////////////////////////////////////////////////////////////////////////////////////////
        // Constructors, destructors, close and dispose

        /// <summary>
        /// Default constructor which initializes Zalbevan settings.<br/>
        /// Uses settings file named "zalbevan.ini" from the <see cref="Helpers.GetZalbevanDataDirectory"/>.
        /// </summary>
        public ZalbevanSettings()
        {
            Open("zalbevan.ini", null);
        }


        /// <summary>
        /// Assembly constructor which initializes Zalbevan settings.<br/>
        /// Uses settings file named "zalbevan.ini" from the plugin directory.
        /// </summary>
        public ZalbevanSettings(Assembly assembly)
        {
            // Get a filename from the assembly and forget file extension
            String dllFile = assembly.GetModuleName();
            // For "Foo.dll" this gives the file "Foo.ini" and the plugin name "Foo". Open then
            // looks in a folder named "Foo" under the directory part of the data directory.
            String iniFile = Path.ChangeExtension(dllFile, "ini");
            String pluginName = Path.GetFileNameWithoutExtension(dllFile);

            Open(iniFile, pluginName);
        }


        /// <summary>
        /// File constructor which initializes Zalbevan settings from a specified file.
        /// </summary>
        public ZalbevanSettings(String filePath)
        {
            Open(filePath);
        }


        /// <summary>Opens a file and loads settings.</summary>
        private void Open(String fileName, String pluginName)
        {
            // Get the complete file path
            String dir = String.IsNullOrEmpty(pluginName) ? Helpers.GetZalbevanDataDirectory() : Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanDataDirectory()), pluginName);
            String filePath = Path.Combine(dir, fileName);

            // Open the file and load settings
            Open(filePath);
        }


        /// <summary>Opens a file and loads settings.</summary>
        private void Open(String filePath)
        {
            // Open plugin settings
            try
            {
                Tracer.Trace("Loading settings from \"" + filePath + "\"");
                {
                    IoHelpers.EnsureFileDirectoryExists(filePath);

                    // Create or open a file
                    this._filestream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
            }
            catch (Exception ex)
            {
                // Opening failed. The instance still loads what it can read and works in memory,
                // but Save skips every write and FilePath returns null.
                Tracer.Error(ex, "Failed to open settings file");
                _filestream = null;
            }

            _instance = this;
            Load(filePath);
        }


        /// <summary>Disposes the resources taken.</summary>
        public void Dispose()
        {
            // After disposal Save finds no stream and skips writing, while Set and Remove keep
            // changing memory and raising events.
            _filestream?.Close();
            _filestream?.Dispose();
            _filestream = null;
        }
        ////////////////////////////////////////////////////////////////////////////////////////////////


        #region Getters

        /// <summary>Gets the setting text value for the specified setting enumeration or <paramref name="defaultValue"/>.</summary>
        public String Get(Enum enumValue, String defaultValue, String section = null)
        {
            // The enum member name is the setting name, so renaming a member leaves values stored
            // under the old name unread.
            return Get(enumValue.ToString(), defaultValue, section);
        }


        /// <summary>Gets the setting text value for the specified setting name or <paramref name="defaultValue"/>.</summary>
        public String Get(String name, String defaultValue, String section = null)
        {
            lock (settings)
            {
                var key = MakeKey(name, section);
                return settings.TryGetValue(key, out var val) ? val : defaultValue;
            }
        }


        /// <summary>Gets the setting integer value for the specified setting enumeration or <paramref name="defaultValue"/>.</summary>
        public Int32 Get(Enum enumValue, Int32 defaultValue, String section = null)
        {
            return Get(enumValue.ToString(), defaultValue, section);
        }


        /// <summary>Gets the setting integer value for the specified setting name or <paramref name="defaultValue"/>.</summary>
        public Int32 Get(String name, Int32 defaultValue, String section = null)
        {
            var strValue = Get(name, null, section);
            // An empty or non-numeric stored value returns defaultValue, just like a missing one.
            return !String.IsNullOrEmpty(strValue) && Int32.TryParse(strValue, out var value) ? value : defaultValue;
        }


        /// <summary>Gets the setting boolean value for the specified setting enumeration or <paramref name="defaultValue"/>.</summary>
        public Boolean Get(Enum enumValue, Boolean defaultValue, String section = null)
        {
            return Get(enumValue.ToString(), defaultValue, section);
        }


        /// <summary>Gets the setting boolean value for the specified setting name or <paramref name="defaultValue"/>.</summary>
        public Boolean Get(String name, Boolean defaultValue, String section = null)
        {
            var strValue = Get(name, null, section);
            // Boolean.TryParse accepts "True" and "False" in any case, matching what Set writes.
            // Anything else, such as "1", returns defaultValue.
            return !String.IsNullOrEmpty(strValue) && Boolean.TryParse(strValue, out var value) ? value : defaultValue;
        }


        /// <summary>Gets the setting enumeration value for the specified setting enumeration or <paramref name="defaultValue"/>.</summary>
        public T Get<T>(Enum enumValue, T defaultValue, String section = null) where T : struct, IConvertible
        {
            return Get<T>(enumValue.ToString(), defaultValue, section);
        }


        /// <summary>Gets the setting enumeration value for the specified setting name and <typeparamref name="T"/> or <paramref name="defaultValue"/>.</summary>
        public T Get<T>(String name, T defaultValue, String section = null) where T : struct, IConvertible
        {
            T value = default;
            var strValue = Get(name, null, section);
            return !String.IsNullOrEmpty(strValue) && strValue.TryGetEnumValue(ref value) ? value : defaultValue;
        }


        /// <summary>Gets the comma separated setting values for the specified setting enumeration.</summary>
        public String[] GetArray(Enum enumValue, String section = null)
        {
            return GetArray(enumValue.ToString(), section);
        }


        /// <summary>Gets the comma separated setting values for the specified settings name.</summary>
        public String[] GetArray(String name, String section = null)
        {
            // A missing setting gives an empty array, never null.
            return Get(name, null, section)?.SplitCsv(',', ';') ?? Array.Empty<String>();
        }


        /// <summary>Gets the section's settings in a dictionary.</summary>
        public IReadOnlyDictionary<String, String> GetDictionary(Enum enumValue)
        {
            return GetDictionary(enumValue.ToString());
        }


        /// <summary>Gets the section's settings in a dictionary.</summary>
        public IReadOnlyDictionary<String, String> GetDictionary(String section)
        {
            // Return a new copy of the settings
            return GetSection(section).ToDictionary(v => v.Key, v => v.Value);
        }


        /// <summary>Gets the setting names in the given section.</summary>
        public IEnumerable<String> GetSectionKeys(String section)
        {
            // Returns list of setting keys under the given section
            var list = new List<String>();
            // The prefix is "section\". For section "Net", "Net\Region" yields "Region" and
            // "Net\Sub\X" yields "Sub\X". A null section gives the prefix "\".
            var str = MakeKey("", section);

            lock (this.settings)
            {
                foreach (var pair in this.settings)
                {
                    if (pair.Key.StartsWithNoCase(str))
                    {
                        list.Add(pair.Key.Substring(str.Length));
                    }
                }
            }
            return list;
        }


        /// <summary>Gets the settings in the given section.</summary>
        public IEnumerable<KeyValuePair<String, String>> GetSection(String section)
        {
            // Returns an enumerator of the given section
            var thisInstance = this;
            // Keys are collected when enumeration starts and values are read one by one, so a key
            // removed in between yields "".
            foreach (var key in thisInstance.GetSectionKeys(section))
            {
                yield return new KeyValuePair<String, String>(key, thisInstance.Get(key, "", section));
            }
        }
        #endregion


        #region Setters

        /// <summary>Sets the given enumeration to an text setting value.</summary>
        public void Set(Enum enumValue, String value, String section = null)
        {
            Set(enumValue.ToString(), value, section);
        }


        /// <summary>Sets the given setting to a text setting value.</summary>
        public void Set(String name, String value, String section = null)
        {
            lock (this.settings)
            {
                // Add it to in-memory dictionary and save it in the end
                var key = MakeKey(name, section);

                // Try to get the value and update it
                var hasPrev = this.settings.TryGetValue(key, out var prevValue);
                // A value matching the stored one returns early, with no save and no event.
                if (hasPrev)
                {
                    // Same value -> skip it
                    if (prevValue.EqualsExactly(value))
                    {
                        return;
                    }
                }

                // Set the new value
                this.settings[key] = value;

                Tracer.Trace("Setting \"" + key + "\" set to \"" + value + "\"");

                // Save runs under the lock and rewrites the whole file, so setting a ten-entry
                // dictionary rewrites it ten times.
                Save();

                // The handler is copied to a local so a concurrent remove between the null check
                // and the call cannot leave it null.
                var handler = this.settingChangedEvent;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new ZalbevanSettingsChangedEventArgs(key, section, name, value));
                }
            }
        }


        /// <summary>Sets the given enumeration to an Int32 setting value.</summary>
        public void Set(Enum enumValue, Int32 value, String section = null)
        {
            Set(enumValue.ToString(), value, section);
        }


        /// <summary>Sets the given setting to an Int32 setting value.</summary>
        public void Set(String name, Int32 value, String section = null)
        {
            Set(name, value.ToString(), section);
        }


        /// <summary>Sets the given enumeration to an Boolean setting value.</summary>
        public void Set(Enum enumValue, Boolean value, String section = null)
        {
            Set(enumValue.ToString(), value, section);
        }


        /// <summary>Sets the given setting to an Boolean setting value.</summary>
        public void Set(String name, Boolean value, String section = null)
        {
            Set(name, value.ToString(), section);
        }


        /// <summary>Sets the given Enum setting.</summary>
        public void Set(Enum enumValue, IEnumerable<String> value, String section = null)
        {
            Set(enumValue.ToString(), value, section);
        }


        /// <summary>Sets the given Enum setting.</summary>
        public void Set(String name, IEnumerable<String> value, String section = null)
        {
            Set(name, String.Join(';', value), section);
        }


        /// <summary>Sets the given enumeration's setting to a dictionary setting value.</summary>
        public void Set(Enum enumValue, IDictionary<String, String> value)
        {
            Set(enumValue.ToString(), value);
        }


        /// <summary>Sets the given section's setting to a dictionary setting value.</summary>
        public void Set(String section, IDictionary<String, String> value)
        {
            // Each entry is saved and announced separately. Settings in the section that are not
            // in the dictionary are kept.
            foreach (var x in value)
            {
                Set(x.Key, x.Value, section);
            }
        }
        #endregion


        #region Remover

        /// <summary>Removes the given enumeration setting.</summary>
        public void Remove(Enum enumValue, String section = null)
        {
            Remove(enumValue.ToString(), section);
        }


        /// <summary>Removes the given setting.</summary>
        public void Remove(String name, String section = null)
        {
            lock (this.settings)
            {
                // Remove it from the in-memory dictionary and save it in the end
                var key = MakeKey(name, section);
                // A missing key returns without saving or raising the event.
                if (this.settings.ContainsKey(key) == false)
                {
                    return;
                }
                this.settings.Remove(key);

                Tracer.Trace("Removed setting \"" + key + "\"");

                // Save changes
                Save();

                // Inform about the event
                var handler = this.settingChangedEvent;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new ZalbevanSettingsChangedEventArgs(key, section, name, null));
                }
            }
        }
        #endregion


        // Make a key from the setting name with the section
        private String MakeKey(String name, String section)
        {
            // A null section becomes empty: ("Region", "Net") gives "Net\Region" and ("Region",
            // null) gives "\Region".
            return (section ?? "") + "\\" + name;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>Loads settings from the file.</summary>
        private void Load(String filePath)
        {
            try
            {
                Tracer.Trace("Loading settings...");
                {
                    // Clear
                    this.settings.Clear();
                    // Reading uses a second handle. Its FileShare.ReadWrite must allow the write
                    // access already held by _filestream, or the open fails. The file is missing
                    // only when creating it failed, and the settings then stay empty.
                    if (IoHelpers.FileExists(filePath) == false)
                    {
                        Tracer.Warning("File not found");
                        return;
                    }

                    // Use a separate file stream rather than _filestream to allow read-only access.
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024))
                    using (var reader = new StreamReader(stream))
                    {
                        while (reader.EndOfStream == false)
                        {
                            // Read a line in format section\name=value
                            var line = reader.ReadLine().Trim();
                            // Lines starting with ';' are comments, like the header Save writes.
                            // Trimming the whole line also drops trailing spaces from a value.
                            if (!String.IsNullOrEmpty(line) && !line.StartsWith(";"))
                            {
                                var x = line.IndexOf('\\');
                                // A line is accepted only when the backslash is not first and the
                                // first '=' is at least two characters after it. "Net\Region=EU"
                                // loads, while "\Region=EU" and "Net\=EU" are logged as invalid.
                                if (x > 0 && line.IndexOf('=') > x + 1)
                                {
                                    // Split the line into key=value
                                    var values = line.Split('=', 2);

                                    // Decode the value
                                    var str = Decode(values[1]);
                                    // A later line with the same key, compared ignoring case,
                                    // overwrites the earlier one.
                                    this.settings[values[0]] = str;

                                    Tracer.Trace("\"" + values[0] + "\" loaded as \"" + str + "\"");
                                }
                                else
                                {
                                    Tracer.Error("Invalid settings line: \"" + line + "\"");
                                }
                            }
                        }
                    }
                }
                Tracer.Trace(this.settings.Count + " settings loaded");
            }
            catch (Exception ex)
            {
                // Settings parsed before a failure stay loaded.
                Tracer.Error(ex, "Failed to load settings");
            }
        }


        // Saves plugin settings to the settings file
        private void Save()
        {
            try
            {
                if (this._filestream == null)
                {
                    Tracer.Trace("Failed to save. File was opened in read-only mode.");
                    return;
                }

                // The file is truncated before writing so a shorter content leaves no old tail.
                // The writer is created with leaveOpen true, so disposing it keeps _filestream
                // open for the next save. Writing starts at position 0, so each save begins with
                // the UTF-8 preamble.
                this._filestream.Seek(0, SeekOrigin.Begin);
                this._filestream.SetLength(0);

                // Encode settings to UTF8 byte array
                using (var writer = new StreamWriter(this._filestream, Encoding.UTF8, 1024, true))
                {
                    // The embedded "\r\n" plus WriteLine leaves a blank line after the header.
                    writer.WriteLine("; Zalbevan settings file\r\n");

                    var previous = "";
                    foreach (var x in this.settings)
                    {
                        // Separate sections by new line
                        var split = x.Key.SplitByFirst('\\');
                        // A blank line is written whenever the section changes. Keys "Net\A",
                        // "Net\B" and "Ui\C" get blank lines before "Net\A" and before "Ui\C".
                        if (split.Length == 2)
                        {
                            if (previous != split[0])
                            {
                                writer.WriteLine();
                            }
                            previous = split[0];
                        }

                        writer.WriteLine(x.Key + '=' + Encode(x.Value));
                    }
                }

                // Flush out to the file
            	this._filestream.Flush();
                Tracer.Trace(this.settings.Count + " settings saved");
            }
            catch (Exception ex)
            {
                // A failed save is only logged. Set and Remove still keep the new value in memory
                // and raise the event.
                Tracer.Error(ex, "Failed to save");
            }
        }


        // Encodes a string for saving setting files
        private String Encode(String input)
        {
            // Backslashes are escaped first so the backslashes added by the later escapes are not
            // doubled. Real newlines, carriage returns and tabs become two-character escapes,
            // which keeps each setting on one line.
            return input
                .Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }


        // Decodes a string when loading setting files
        private String Decode(String input)
        {
            var sb = new StringBuilder(input.Length);
            for (var i = 0; i < input.Length; i++)
            {
                var c = input[i];
                if (c == '\\' && i + 1 < input.Length)
                {
                    var n = input[++i];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '\\': sb.Append('\\'); break;
                        default: sb.Append('\\').Append(n); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
