namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>Lists of names compared without case (an enum value stands for its name), and safe dictionary reads.</summary>
    public static class CollectionExtensions
    {
        public static Boolean ContainsNoCase(this List<String> list, String value) => list != null && list.Exists(x => x.EqualsNoCase(value));

        public static Boolean ContainsNoCase(this List<String> list, Enum value) => list.ContainsNoCase(value.ToString());

        public static void AddUniqueNoCase(this List<String> list, String value)
        {
            if (!list.ContainsNoCase(value))
            {
                list.Add(value);
            }
        }

        public static void AddUniqueNoCase(this List<String> list, Enum value) => list.AddUniqueNoCase(value.ToString());

        public static void RemoveNoCase(this List<String> list, String value) => list.RemoveAll(x => x.EqualsNoCase(value));

        public static void RemoveNoCase(this List<String> list, Enum value) => list.RemoveNoCase(value.ToString());

        /// <summary>Like TryGetValue, but false for a null key or dictionary instead of throwing.</summary>
        public static Boolean TryGetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            value = default;
            return dictionary != null && key != null && dictionary.TryGetValue(key, out value);
        }
    }
}
