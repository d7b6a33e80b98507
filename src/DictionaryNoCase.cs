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
    }
}
