/*
 * Keeps a key-value store in memory and mirrors it to a protected file through
 * ProtectedDataHelper. Reads come only from memory, and every SetValue or RemoveValue rewrites the
 * whole file. Load must be called to pick up what an earlier instance saved. An empty store is
 * represented by deleting the file rather than writing an empty one.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;

    public class ProtectedDictionaryNoCase<T>
    {
        private readonly String _fileName;
        private readonly Byte[] _staticEntropy;
        private readonly DictionaryNoCase<T> _dictionaryNoCase;

        /// <summary>
        /// Both arguments are required, and CheckNullArgument's return value is what gets stored.
        /// Nothing is read from disk until Load runs.
        /// </summary>
        public ProtectedDictionaryNoCase(String fileName, Byte[] staticEntropy)
        {
            this._fileName = fileName.CheckNullArgument(nameof(fileName));
            this._staticEntropy = staticEntropy.CheckNullArgument(nameof(staticEntropy));
            this._dictionaryNoCase = new DictionaryNoCase<T>();
        }
        public Boolean TryGetValue(String key, out T value)
        {
            if (this._dictionaryNoCase.TryGetValue(key, out value))
            {
                return true;
            }

            // Sets value to default on a miss, so the out value never carries leftover data.
            value = default;
            return false;
        }

        public T GetValue(String key, T defaultValue = default) =>
            this.TryGetValue(key, out var value) ? value : defaultValue;

        /// <summary>
        /// The in-memory change stays even when Save fails, because Save's result is not checked
        /// here.
        /// </summary>
        public void SetValue(String key, T value)
        {
            this._dictionaryNoCase[key] = value;
            this.Save();
        }

        /// <summary>
        /// Save runs even when the key was absent, so the file is rewritten or deleted regardless.
        /// </summary>
        public void RemoveValue(String key)
        {
            this._dictionaryNoCase.Remove(key);
            this.Save();
        }

        public String[] GetKeys() => this._dictionaryNoCase.Keys.ToArray();

        /// <summary>
        /// Replaces the contents only after a successful read; a missing, unreadable or
        /// undecryptable file returns false and leaves the current entries untouched.
        /// </summary>
        public Boolean Load()
        {
            Boolean returnValue;
            try
            {
                var fromFile = ProtectedDataHelper.ReadFromFile<DictionaryNoCase<T>>(this._fileName, this._staticEntropy);
                if (fromFile == null)
                {
                    returnValue = false;
                }
                else
                {
                    this._dictionaryNoCase.Clear();
                    this._dictionaryNoCase.AddRange(fromFile);
                    returnValue = true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception in ProtectedDictionaryNoCase.Load from file \"{this._fileName}\"");
                returnValue = false;
            }

            return returnValue;
        }
        /// <summary>
        /// An empty dictionary deletes the file instead of saving an empty one, so a later Load
        /// returns false and starts empty; for example, removing the last key deletes the file.
        /// </summary>
        private Boolean Save()
        {
            if (this._dictionaryNoCase.Count == 0)
            {
                var deleteResult = IoHelpers.DeleteFile(this._fileName);
                if (!deleteResult)
                {
                    Tracer.Error("ProtectedDictionaryNoCase.Save failed to delete \"" + this._fileName + "\"");
                    return false;
                }
                return true;
            }

            var created = ProtectedDataHelper.WriteToFile(this._dictionaryNoCase, this._fileName, this._staticEntropy);
            if (!created)
            {
                Tracer.Error("ProtectedDictionaryNoCase.Save failed to create \"" + this._fileName + "\"");
                return false;
            }
            return true;
        }
    }
}
