namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class BinaryReaderExtensions
    {
        /// <summary>Reads a fixed-layout struct from the stream's current position; throws EndOfStreamException when the stream is too short.</summary>
        public static T ReadStruct<T>(this BinaryReader reader) where T : struct
        {
            var size = Marshal.SizeOf<T>();
            var bytes = reader.ReadBytes(size);
            if (bytes.Length < size)
            {
                throw new EndOfStreamException($"Expected {size} bytes for {typeof(T).Name}, got {bytes.Length}");
            }

            return MemoryMarshal.Read<T>(bytes);
        }
    }
}
