/*
 * The file hash of the dictionary cache: Knuth's multiplicative 64-bit hash over bytes. It gives
 * the same value in every process, and a string hashes as its UTF-8 bytes.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;

    public static class Knuth
    {
        /// <summary>The size of the cache file's header block; the data and its hash start here.</summary>
        public const Int32 HardDriveBlockSize = 512;

        private const UInt64 Seed = 3074457345618258791ul;

        private const UInt64 Multiplier = 3074457345618258799ul;

        public static UInt64 GetKnuthHash(this Byte[] data) => Add(Seed, data, data.Length);

        public static UInt64 GetKnuthHash(this String text) => Encoding.UTF8.GetBytes(text).GetKnuthHash();

        /// <summary>Hashes from the stream's current position to its end.</summary>
        public static UInt64 GetKnuthHash(this Stream stream)
        {
            var hash = Seed;
            var buffer = new Byte[64 * 1024];
            Int32 read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                hash = Add(hash, buffer, read);
            }

            return hash;
        }

        private static UInt64 Add(UInt64 hash, Byte[] data, Int32 count)
        {
            for (var i = 0; i < count; i++)
            {
                hash = unchecked((hash + data[i]) * Multiplier);
            }

            return hash;
        }
    }
}
