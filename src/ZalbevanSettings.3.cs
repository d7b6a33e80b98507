/*
 * Keeps settings in a case-insensitive sorted dictionary keyed as "section|name", fills it from a
 * text file when an instance opens, and rewrites the whole file after every change. Each
 * constructor resolves a path and calls Open, which keeps a FileStream open for writing, makes
 * this instance the one Instance returns, and then Load reads lines of the form
 * "section|name$value". Set and Remove change the dictionary under a lock, call Save, and pass
 * SettingChanged to Helpers.BeginInvoke. The typed getters go through the string Get and return
 * the default when a value is missing, empty or unparsable. Values are escaped with % sequences so
 * that '$', '|' and newlines fit on one line.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Creates or loads settings stored in INI file.
    /// </summary>
    /// <remarks>
    /// An instance of the class is automatically created on first use and can be accessed via <see cref="Instance"/> property.
    /// The instance can be recreates with one of the constructors to use a different file path.
    /// </remarks>
    public sealed class ZalbevanSettings : IDisposable
    {
        /// <summary>
        /// Builds the default-file instance only when Instance is read before any constructor has
        /// run; that construction also goes through Open and sets _instance.
        /// </summary>
        private static readonly Lazy<ZalbevanSettings> LazyInstance = new Lazy<ZalbevanSettings>(() => new ZalbevanSettings());
        /// <summary>
        /// Every Open assigns this, so Instance returns the most recently constructed settings
        /// object rather than the lazy one.
        /// </summary>
        private static ZalbevanSettings _instance = null;

        /// <summary>
        /// Main instance of the Zalbevan INI file.
        /// </summary>
        public static ZalbevanSettings Instance => _instance ?? LazyInstance.Value;

        // The name of the setting that is used to key the supported language settings
        public const string RegionSettingKeyName = @"Region";

        /// <summary>
        /// File path the main instance was initialized with.
        /// </summary>
        public string FilePath => this._file?.Name;
        /// <summary>
        /// Null when opening failed or after Dispose; Save then writes nothing, while values still
        /// change in memory.
        /// </summary>
        private FileStream _file;

        /// <summary>
        /// Keys look like "App|Width"; because the comparer ignores case, "app|width" is the same
        /// entry, and sorting keeps each section's keys together, which Save relies on when it
        /// separates sections with blank lines.
        /// </summary>
        private readonly SortedDictionary<string, string> _dictionary = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Occurs when a value of any setting is changed.
        /// </summary>
        public event EventHandler<ZalbevanSettingsChangedEventArgs> SettingChanged;

        /// <summary>
        /// Creates or loads settings from the default INI file in the data directory.
        /// </summary>
        public ZalbevanSettings()
        {
            // A null profile makes Open place the file directly in the data directory.
            this.Open($"Zalbevan.ini", null);
        }

        /// <summary>
        /// Creates or loads settings from an INI file with a specific name in a directory that corresponds to a calling module name and the specific user profile.
        /// </summary>
        /// <param name="assembly">The assembly from which module file name will be retrieved that corresponds to the file name of settings file.</param>
        public ZalbevanSettings(Assembly assembly)
        {
            // For a module named "Tool.exe", this gives the file "Tool.ini" and the profile
            // "Tool".
            var moduleName = assembly.GetModuleName();
            var fileName = System.IO.Path.ChangeExtension(moduleName, ".ini");
            var profileName = System.IO.Path.GetFileNameWithoutExtension(moduleName);
            this.Open(fileName, profileName);
        }

        /// <summary>
        /// Creates or loads settings from a specific file path.
        /// </summary>
        /// <param name="filePath">Path of the INI file.</param>
        public ZalbevanSettings(string filePath)
        {
            this.Open(filePath);
        }

        private void Open(string fileName, string profile)
        {
            // With a profile, the directory is the profile name combined with GetDirectoryName of
            // the data directory; for a data directory "C:\Data\Zalbevan" and profile "Tool", this
            // gives "C:\Data\Tool\Tool.ini".
            var filePath = System.IO.Path.Combine(String.IsNullOrEmpty(profile) ? Helpers.GetZalbevanDataDirectory() : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Helpers.GetZalbevanDataDirectory()), profile), fileName);
            this.Open(filePath);
        }

        private void Open(string filePath)
        {
            try
            {
                Tracer.Trace($"ZalbevanSettings: Using settings file '{filePath}'");

                IoHelpers.EnsureFileDirectoryExists(filePath);
                // OpenOrCreate creates an empty file if none exists; FileShare.Read still lets
                // Load open its own read stream on the same file.
                this._file = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so construction goes on and Load still
                // tries to read the file.
                Tracer.Error(ex, "ZalbevanSettings: Failed to initialize settings file");
                this._file = null;
            }

            // Assigned before Load and even when the file could not be opened.
            _instance = this;
            this.Load(filePath);
        }

        /// <summary>
        /// Releases the settings file.
        /// </summary>
        public void Dispose()
        {
            this._file?.Close();
            this._file?.Dispose();
            // After this, Save skips writing, but Get, Set and Remove keep working on the
            // in-memory values.
            this._file = null;
        }

        #region GET

        public string Get(Enum enumValue, string defaultValue, string section = null) =>
            this.Get(enumValue.ToString(), defaultValue, section);

        public string Get(string name, string defaultValue, string section = null)
        {
            lock (this._dictionary)
            {
                var key = this.MakeKey(name, section);
                // A key that exists with an empty value returns "" rather than defaultValue.
                return this._dictionary.TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public int Get(Enum enumValue, int defaultValue, string section = null) =>
            this.Get(enumValue.ToString(), defaultValue, section);

        public int Get(string name, int defaultValue, string section = null)
        {
            var value = this.Get(name, null, section);
            // A stored "42" gives 42; "abc", "" or a missing key gives defaultValue.
            return !String.IsNullOrEmpty(value) && int.TryParse(value, out var result) ? result : defaultValue;
        }

        public bool Get(Enum enumValue, bool defaultValue, string section = null) =>
            this.Get(enumValue.ToString(), defaultValue, section);

        public bool Get(string name, bool defaultValue, string section = null)
        {
            var value = this.Get(name, null, section);
            // Set(bool) stores "True" or "False", which bool.TryParse reads back.
            return !String.IsNullOrEmpty(value) && bool.TryParse(value, out var result) ? result : defaultValue;
        }

        public T Get<T>(Enum enumValue, T defaultValue, string section = null) where T : struct, IConvertible =>
            this.Get(enumValue.ToString(), defaultValue, section);

        public T Get<T>(string name, T defaultValue, string section = null) where T : struct, IConvertible
        {
            var value = this.Get(name, null, section);
            var result = default(T);
            // result starts as default(T) and is passed by ref; defaultValue is returned when the
            // value is empty or TryGetEnumValue reports failure.
            return !String.IsNullOrEmpty(value) && EnumExtensions.TryGetEnumValue<T>(value, ref result) ? result : defaultValue;
        }

        public string[] GetArray(Enum enumValue, string section = null) =>
            this.GetArray(enumValue.ToString(), section);

        public string[] GetArray(string name, string section = null)
        {
            var value = this.Get(name, null, section)?.SplitCsv('\n', ',');
            // A missing key gives an empty array, never null.
            return value ?? Array.Empty<string>();
        }

        public IReadOnlyDictionary<string, string> GetDictionary(Enum enumValue) =>
            this.GetDictionary(enumValue.ToString());

        /// <summary>
        /// The returned dictionary uses the default comparer, so lookups in it are case-sensitive,
        /// unlike the settings themselves.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetDictionary(string section) =>
            this.GetSection(section).ToDictionary(x => x.Key, x => x.Value);

        public IEnumerable<string> GetSectionKeys(string section)
        {
            var keys = new List<string>();
            // Builds the prefix "section|", or "App|" for a null section, and returns each
            // matching key with that prefix removed; for section "Ui", the key "Ui|Width" yields
            // "Width".
            var sectionKey = this.MakeKey("", section);
            foreach (var entry in this._dictionary)
            {
                if (entry.Key.StartsWithNoCase(sectionKey))
                {
                    keys.Add(entry.Key[sectionKey.Length..]);
                }
            }
            return keys;
        }

        public IEnumerable<KeyValuePair<string, string>> GetSection(string section)
        {
            foreach (var key in this.GetSectionKeys(section))
            {
                // Runs lazily: keys are collected when enumeration starts, and each value is read
                // through Get at the moment it is yielded.
                yield return new KeyValuePair<string, string>(key, this.Get(key, "", section));
            }
        }

        #endregion

        #region SET

        public void Set(Enum enumValue, string value, string section = null) =>
            this.Set(enumValue.ToString(), value, section);

        public void Set(string name, string value, string section = null)
        {
            lock (this._dictionary)
            {
                var key = this.MakeKey(name, section);

                // Store value for key
                if (this._dictionary.TryGetValue(key, out var oldValue))
                {
                    // An unchanged value returns here, without saving the file or raising
                    // SettingChanged.
                    if (oldValue.EqualsExactly(value))
                    {
                        return;
                    }
                }

                // Null is stored as "", so Encode never receives null; the event below still
                // carries the value as it was passed.
                this._dictionary[key] = value ?? "";
                Tracer.Trace($"ZalbevanSettings: Set value [{key}] = [{value}]");

                // Save changes to file
                this.Save();

                // Invoke SettingChanged event
                var handler = this.SettingChanged;
                if (handler == null)
                {
                    return;
                }

                Helpers.BeginInvoke(handler, this, new ZalbevanSettingsChangedEventArgs(key, section, name, value));
            }
        }

        public void Set(Enum enumValue, int value, string section = null) =>
            this.Set(enumValue.ToString(), value, section);

        public void Set(string name, int value, string section = null) =>
            this.Set(name, value.ToString(), section);

        public void Set(Enum enumValue, bool value, string section = null) =>
            this.Set(enumValue.ToString(), value, section);

        public void Set(string name, bool value, string section = null) =>
            this.Set(name, value.ToString(), section);

        public void Set(Enum enumValue, IEnumerable<string> value, string section = null) =>
            this.Set(enumValue.ToString(), value, section);

        /// <summary>
        /// For example, ["a","b"] is stored as "a,b".
        /// </summary>
        public void Set(string name, IEnumerable<string> value, string section = null) =>
            this.Set(name, String.Join(',', value), section);

        public void Set(Enum enumValue, IDictionary<string, string> value) =>
            this.Set(enumValue.ToString(), value);

        public void Set(string section, IDictionary<string, string> value)
        {
            // Each item goes through Set on its own, so every changed value saves the file and
            // raises its own event; keys missing from the dictionary are left untouched.
            foreach (var item in value)
            {
                this.Set(item.Key, item.Value, section);
            }
        }

        public void Remove(Enum enumValue, string section = null) =>
            this.Remove(enumValue.ToString(), section);

        public void Remove(string name, string section = null)
        {
            lock (this._dictionary)
            {
                var key = this.MakeKey(name, section);
                // Removing a key that does not exist returns without saving the file or raising
                // the event.
                if (!this._dictionary.ContainsKey(key))
                {
                    return;
                }

                this._dictionary.Remove(key);
                Tracer.Trace("ZalbevanSettings: Remove value " + key);

                // Save changes to file
                this.Save();

                // Invoke SettingChanged event
                var handler = this.SettingChanged;
                if (handler == null)
                {
                    return;
                }

                // NewValue is null here, as it is for Set called with a null value.
                Helpers.BeginInvoke(handler, this, new ZalbevanSettingsChangedEventArgs(key, section, name, null));
            }
        }

        #endregion

        #region Internals

        /// <summary>
        /// MakeKey("Width", null) gives "App|Width"; the name is not escaped.
        /// </summary>
        private string MakeKey(string name, string section) =>
            (section ?? "App") + "|" + name;

        private void Load(string filePath)
        {
            try
            {
                Tracer.Trace("ZalbevanSettings: Load settings");

                // Cleared first, so the dictionary holds only what this file contains, or nothing
                // if the file is missing.
                this._dictionary.Clear();

                if (!IoHelpers.FileExists(filePath))
                {
                    Tracer.Warning("ZalbevanSettings: Settings file not found!");
                    return;
                }

                // A separate read stream, with FileShare.ReadWrite so it can open while _file is
                // held for writing.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192))
                using (var reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine().Trim();
                        // Skips blank lines and "//" lines, including the header that Save writes.
                        if (String.IsNullOrEmpty(line) || line.StartsWith(@"//"))
                        {
                            continue;
                        }

                        var pos = line.IndexOf('|');
                        // A line is accepted only if '|' is not first and the first '$' comes at
                        // least two characters after it; "App|Width$100" passes, "App|$x" and
                        // "Width$100" do not.
                        if (pos > 0 && line.IndexOf('$') > pos + 1)
                        {
                            // Encoded values never contain '$', so split[1] is the whole value;
                            // the key in split[0] is stored without decoding.
                            var split = line.Split('$');
                            var value = this.Decode(split[1]);
                            this._dictionary[split[0]] = value;
                            Tracer.Trace($"ZalbevanSettings: [{split[0]}] = [{value}]");
                        }
                        else
                        {
                            // Rejected lines are not kept, so the next Save drops them from the
                            // file.
                            Tracer.Error($"ZalbevanSettings: Invalid line read from settings file: '{line}'");
                        }
                    }
                }

                Tracer.Trace($"{this._dictionary.Count} ZalbevanSettings items initialized");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the dictionary may keep whatever was read
                // before the failure.
                Tracer.Error(ex, "ZalbevanSettings: Error loading settings");
            }
        }

        private void Save()
        {
            try
            {
                if (this._file == null)
                {
                    Tracer.Trace("ZalbevanSettings: Unable to save settings (not initialized)");
                    return;
                }

                this._file.Seek(0, SeekOrigin.Begin);
                // Truncating first means a shorter rewrite leaves no trailing bytes from the
                // earlier content.
                this._file.SetLength(0);
                // leaveOpen is true, so disposing the writer flushes it but keeps _file open for
                // later saves.
                using (var writer = new StreamWriter(this._file, System.Text.Encoding.UTF8, 8192, true))
                {
                    writer.WriteLine("// Zalbevan Settings File");
                    var prefix = "";
                    foreach (var val in this._dictionary)
                    {
                        var split = val.Key.SplitByFirst('|');
                        // prefix starts empty, so a blank line also comes before the first
                        // section.
                        if (split.Length is 2 && prefix != split[0])
                        {
                            writer.WriteLine();
                            prefix = split[0];
                        }

                        // The key is written raw and only the value is encoded, which matches how
                        // Load splits at the first '$'.
                        writer.WriteLine($"{val.Key}${this.Encode(val.Value)}");
                    }
                }

                this._file.Flush();

                Tracer.Trace($"{this._dictionary.Count} ZalbevanSettings items saved to file");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ZalbevanSettings: Error saving settings");
            }
        }

        /// <summary>
        /// '%' is escaped first so the later escapes are not escaped again; "50%$" becomes
        /// "50%p%d", and Decode turns that back into "50%$".
        /// </summary>
        private string Encode(string value) => value
            .Replace("%", "%p")
            .Replace("\n", "%n")
            .Replace("$", "%d")
            .Replace("|", "%l");

        /// <summary>
        /// "%p" is undone last, so a stored "%pd" becomes "%d" and is not turned into "$"; this
        /// order reverses Encode exactly.
        /// </summary>
        private string Decode(string encoded) => encoded
            .Replace("%n", "\n")
            .Replace("%d", "$")
            .Replace("%l", "|")
            .Replace("%p", "%");

        #endregion
    }
}
