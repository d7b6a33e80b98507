/*
 * The wrapping of small data files (the package hash file, the key cache): UTF-8 text whose bytes
 * are XOR-ed with a byte stream that the code number starts, written as Base64 after a "ZSE1:"
 * header. It keeps the text from being read or edited by accident; it is no protection.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;

    public static class SimpleEncryption
    {
        private const String Header = "ZSE1:";

        public static String Encode(String text, Int32 code) => Header + Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text ?? String.Empty), code));

        public static Boolean TryDecode(String encodedText, out String text, Int32 code)
        {
            text = null;
            if (encodedText == null || !encodedText.StartsWith(Header, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                text = Encoding.UTF8.GetString(Transform(Convert.FromBase64String(encodedText.Substring(Header.Length).Trim()), code));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static Boolean WriteToFile(String text, String filePath, Int32 code) => IoHelpers.WriteTextFile(filePath, Encode(text, code));

        public static Boolean TryReadStringFromFile(String filePath, out String text, Int32 code)
        {
            text = null;
            return File.Exists(filePath) && TryDecode(IoHelpers.ReadTextFile(filePath), out text, code);
        }

        private static Byte[] Transform(Byte[] bytes, Int32 code)
        {
            var state = (UInt32)code * 2654435761u + 0x5A17u;
            for (var i = 0; i < bytes.Length; i++)
            {
                state = state * 1103515245u + 12345u;
                bytes[i] ^= (Byte)(state >> 16);
            }

            return bytes;
        }
    }
}
