/*
 * Keeps a DictionaryNoCase in memory and mirrors it to a protected file through
 * ProtectedDataHelper. Reads are served only from memory, so stored values become visible only
 * after Load. SetValue and RemoveValue change memory first and then rewrite the whole file; Save
 * deletes the file once the dictionary is empty. Save's result is not returned to callers, so a
 * failed write only shows up in the trace log.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProtectedDictionaryNoCase<T>
    {
        private readonly Byte[] _staticEntropy;
        private readonly String _fileName;
        private readonly DictionaryNoCase<T> _dictionary = new DictionaryNoCase<T>();

        public ProtectedDictionaryNoCase(String fileName, Byte[] staticEntropy)
        {
            // Both arguments are required; they are kept for every later Load and Save.
            this._fileName = fileName.CheckNullArgument("fileName");
            this._staticEntropy = staticEntropy.CheckNullArgument("staticEntropy");
        }

        public Boolean TryGetValue(String key, out T value)
        {
            var found = this._dictionary.TryGetValue(key, out value);
            if (found)
            {
                return true;
            }

            // make sure we return defaults if not found
            value = default;
            return false;
        }

        public T GetValue(String key, T defaultValue = default)
        {
            // A stored value that equals default(T) is still returned in place of defaultValue,
            // because the lookup succeeded.
            return this.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetValue(String key, T value)
        {
            this._dictionary[key] = value;
            this.Save();
        }

        public void RemoveValue(String key)
        {
            this._dictionary.Remove(key);
            this.Save();
        }

        public String[] GetKeys()
        {
            return this._dictionary.Keys.ToArray();
        }

        public Boolean Load()
        {
            try
            {
                // ReadFromFile returns null for a missing or unreadable file, so Load then keeps
                // the current contents and still returns true.
                var dictionary = ProtectedDataHelper.ReadFromFile<DictionaryNoCase<T>>(this._fileName, this._staticEntropy);
                if (dictionary != null)
                {
                    this._dictionary.Clear();
                    this._dictionary.AddRange(dictionary);
                }
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Failed to load protected dictionary: " + this._fileName);
                return false;
            }
        }

        private Boolean Save()
        {
            // An empty dictionary is not written: the file is deleted instead, so removing the
            // last key leaves no file behind.
            if (this._dictionary.Count == 0)
            {
                var result = IoHelpers.DeleteFile(this._fileName);
                if (result)
                {
                    return true;
                }
                else
                {
                    Tracer.Error("Failed to delete empty protected dictionary: " + this._fileName);
                    return false;
                }
            }

            var result2 = ProtectedDataHelper.WriteToFile(this._dictionary, this._fileName, this._staticEntropy);
            if (result2)
            {
                return true;
            }
            else
            {
                Tracer.Error("Failed to save protected dictionary: " + this._fileName);
                return false;
            }
        }
    }
}
