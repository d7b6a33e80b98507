namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class GenericCollectionExtensions
    {
        public static Boolean IsNullOrEmpty<T>(this IEnumerable<T> collection) => collection == null || !collection.Any();
    }
}
