namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>A dictionary whose string keys compare without case.</summary>
    public class DictionaryNoCase<T> : Dictionary<String, T>
    {
        public DictionaryNoCase() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>Sets each of the pairs, replacing a value already held under its key.</summary>
        public void AddRange(IEnumerable<KeyValuePair<String, T>> items)
        {
            foreach (var item in items)
            {
                this[item.Key] = item.Value;
            }
        }

        /// <summary>As TryGetValue, but a null key gives false instead of an exception.</summary>
        public Boolean TryGetValueSafe(String key, out T value)
        {
            if (key == null)
            {
                value = default;
                return false;
            }

            return this.TryGetValue(key, out value);
        }

        /// <summary>Runs the action on a copy of the values, so the action may change the dictionary.</summary>
        public void ForEachValue(Action<T> action)
        {
            foreach (var value in new List<T>(this.Values))
            {
                action(value);
            }
        }
    }
}
