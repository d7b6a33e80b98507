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

        public static String ToBase64String(this Byte[] bytes) => Convert.ToBase64String(bytes);

        /// <summary>
        /// XORs the bytes with a key stream drawn from the key (a 32-bit linear congruential
        /// generator seeded with it), into a new array. Applying it twice with the same key gives
        /// the original bytes back.
        /// </summary>
        public static Byte[] SimpleEncrypt(this Byte[] data, Int32 key)
        {
            var result = new Byte[data.Length];
            var state = unchecked((UInt32)key);
            for (var i = 0; i < data.Length; i++)
            {
                state = unchecked(state * 1664525u + 1013904223u);
                result[i] = (Byte)(data[i] ^ (state >> 24));
            }

            return result;
        }
    }
}
