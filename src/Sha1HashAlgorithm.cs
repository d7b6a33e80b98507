namespace Zalbevan
{
    using System;
    using System.Security.Cryptography;

    /// <summary>SHA-1 of a byte range.</summary>
    public class Sha1HashAlgorithm
    {
        /// <summary>The hash length in bytes.</summary>
        public Int32 HashSize => SHA1.HashSizeInBytes;

        public Byte[] GetHash(Byte[] data) => SHA1.HashData(data);

        public Byte[] GetHash(Byte[] data, Int32 offset, Int32 count) => SHA1.HashData(new ReadOnlySpan<Byte>(data, offset, count));
    }
}
