namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>Lists of names compared without case.</summary>
    public static class CollectionExtensions
    {
        public static Boolean ContainsNoCase(this List<String> list, String value) => list != null && list.Exists(x => x.EqualsNoCase(value));

        public static void RemoveNoCase(this List<String> list, String value) => list.RemoveAll(x => x.EqualsNoCase(value));
    }
}
