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
    }
}
