namespace Zalbevan
{
    using System;
    using System.Linq;

    public static class ByteArrayExtensions
    {
        /// <summary>A new array with the bytes of the first array followed by those of the second.</summary>
        public static Byte[] Append(this Byte[] bytes, Byte[] other) => bytes.Concat(other).ToArray();

        /// <summary>Two upper-case hex digits per byte, the bytes joined by the separator.</summary>
        public static String ToHexString(this Byte[] bytes, String separator) => String.Join(separator, bytes.Select(b => b.ToString("X2")));
    }
}
