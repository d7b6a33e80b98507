namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The program's light cipher for its own data files: the UTF-8 text XORed with a byte stream
    /// drawn from a generator seeded by the key, so the same key reads the file back.
    /// </summary>
    public static class SimpleEncryption
    {
        public static void WriteToFile(String text, String filePath, Int32 key)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? String.Empty);
            var state = (UInt32)key ^ 0x9E3779B9u;
            for (var i = 0; i < bytes.Length; i++)
            {
                state = state * 1664525u + 1013904223u;
                bytes[i] ^= (Byte)(state >> 24);
            }

            File.WriteAllBytes(filePath, bytes);
        }
    }
}
