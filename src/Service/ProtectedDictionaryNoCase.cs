/*
 * Keeps a dictionary of values in memory and mirrors it to a file through ProtectedDataHelper with
 * the given static entropy. Load must run first to bring in saved values. Each SetValue or
 * RemoveValue writes the whole in-memory dictionary back, so without Load it would replace the
 * file's contents.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Linq;

    public class ProtectedDictionaryNoCase<T>
    {
        private readonly Byte[] _staticEntropy;
        private readonly String _fileName;
        private readonly DictionaryNoCase<T> _values = new();

        public ProtectedDictionaryNoCase(String fileName, Byte[] staticEntropy)
        {
            this._fileName = fileName.CheckNullArgument(nameof(fileName));
            this._staticEntropy = staticEntropy.CheckNullArgument(nameof(staticEntropy));
        }

        public Boolean TryGetValue(String key, out T value)
        {
            return this._values.TryGetValue(key, out value);
        }

        public T GetValue(String key, T defaultValue = default)
        {
            return this.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetValue(String key, T value)
        {
            // The change stays in memory even when Save fails; the failure is only traced.
            this._values[key] = value;
            this.Save();
        }

        public void RemoveValue(String key)
        {
            this._values.Remove(key);
            this.Save();
        }

        public String[] GetKeys()
        {
            return this._values.Keys.ToArray();
        }

        public Boolean Load()
        {
            try
            {
                // A failed read leaves the current values untouched; they are replaced only after
                // a successful one.
                if (ProtectedDataHelper.ReadFromFile<DictionaryNoCase<T>>(this._fileName, this._staticEntropy) is not { } properties)
                {
                    return false;
                }

                this._values.Clear();
                this._values.AddRange(properties);
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"{nameof(ProtectedDictionaryNoCase<T>)}: Failed to read {this._fileName}");
                return false;
            }
        }

        private Boolean Save()
        {
            // An empty dictionary deletes the file instead of writing an empty record, so removing
            // the last key removes the file.
            if (this._values.Count == 0)
            {
                if (IoHelpers.DeleteFile(this._fileName))
                {
                    return true;
                }

                Tracer.Error($"{nameof(ProtectedDictionaryNoCase<T>)}: Failed to delete {this._fileName}");
                return false;
            }

            if (ProtectedDataHelper.WriteToFile(this._values, this._fileName, this._staticEntropy))
            {
                return true;
            }

            Tracer.Error($"{nameof(ProtectedDictionaryNoCase<T>)}: Failed to write {this._fileName}");
            return false;
        }
    }
}
