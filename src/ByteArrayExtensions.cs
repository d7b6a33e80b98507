namespace Zalbevan
{
    using System;

    public static class ByteArrayExtensions
    {
        /// <summary>Lowercase hex digits, two per byte, with the separator between bytes.</summary>
        public static String ToHexString(this Byte[] bytes, String separator) => BitConverter.ToString(bytes).Replace("-", separator ?? String.Empty).ToLowerInvariant();

        public static String ToBase64String(this Byte[] bytes) => Convert.ToBase64String(bytes);
    }
}
