/*
 * Encrypts strings, byte arrays and JSON-serialised objects for storage and reverses the process.
 * Protect encrypts the data with the caller's static entropy plus 55 fresh random bytes, frames
 * the result together with that random part, and encrypts the whole frame a second time without
 * entropy. Unprotect undoes the outer layer, checks the frame and decrypts the inner part with the
 * rebuilt entropy. On Windows both layers use ProtectedData for the current user, and elsewhere
 * they use AesString with the class key. The byte-level methods log failures and return null, and
 * the file methods turn failures into a default result.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class ProtectedDataHelper
    {
        private const DataProtectionScope DataProtectionScope = DataProtectionScope.CurrentUser;
        private const uint ProtectedDataHeader = 0x42759840U;
        private const uint ProtectedDataVersion1 = 0x53963702U;
        private const String EncryptionKey = "<ENCRYPTION_KEY>";

        //-- Serializing protected data
        public static String Protect(String unprotectedString, Byte[] staticEntropy)
        {
            unprotectedString.CheckNullArgument(nameof(unprotectedString));
            var bytes = Encoding.UTF8.GetBytes(unprotectedString);
            return Convert.ToBase64String(ProtectedDataHelper.Protect(bytes, staticEntropy));
        }

        public static Byte[] Protect(Byte[] unprotectedData, Byte[] staticEntropy)
        {
            try
            {
                unprotectedData.CheckNullArgument(nameof(unprotectedData));
                staticEntropy.CheckNullArgument(nameof(staticEntropy));

                // A new random part per call makes two protections of the same input differ; it is
                // stored in the frame so Unprotect can rebuild the same entropy.
                var dynamicEntropy = RandomNumberGenerator.GetBytes(55);
                var randomisedEntropy = staticEntropy.Append(dynamicEntropy);
                var protectedData = ProtectedDataHelper.ProtectInternal(unprotectedData, randomisedEntropy);

                // GetBuffer returns the stream's whole array, whose length stays byteCount because
                // the written frame is smaller, so the stored length matches the array Unprotect
                // later checks. Example: a 100-byte inner blob gives byteCount 55+55+100 = 210,
                // while the frame written is 4+4+4+55+4+100+4 = 175 bytes, leaving 35 zero bytes
                // at the end.
                var byteCount = 55 + dynamicEntropy.Length + protectedData.Length;
                using var memoryStream = new MemoryStream(byteCount);
                using var writer = new BinaryWriter(memoryStream);
                writer.Write(ProtectedDataHelper.ProtectedDataHeader);
                writer.Write(byteCount);
                writer.Write(dynamicEntropy.Length);
                writer.Write(dynamicEntropy);
                writer.Write(protectedData.Length);
                writer.Write(protectedData);
                writer.Write(ProtectedDataHelper.ProtectedDataVersion1);

                return ProtectInternal(memoryStream.GetBuffer());
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Failed to serialize protected data");
                return null;
            }
        }

        private static Byte[] ProtectInternal(Byte[] data, Byte[] entropy = null)
        {
            if (Helpers.IsWindows())
            {
                return ProtectedData.Protect(data, entropy, ProtectedDataHelper.DataProtectionScope);
            }

            // Off Windows the entropy argument is not used: the data is Base64-encoded, encrypted
            // as text with the class key and returned as UTF-8 bytes.
            var protectedDataString = AesString.Encrypt(Convert.ToBase64String(data), ProtectedDataHelper.EncryptionKey);
            return Encoding.UTF8.GetBytes(protectedDataString);
        }

        public static String Unprotect(String protectedString, Byte[] staticEntropy)
        {
            protectedString.CheckNullArgument(nameof(protectedString));
            // Invalid Base64 throws here, outside any try block.
            var protectedData = Convert.FromBase64String(protectedString);
            var bytes = ProtectedDataHelper.Unprotect(protectedData, staticEntropy);
            return Encoding.UTF8.GetString(bytes);
        }

        public static Byte[] Unprotect(Byte[] protectedData, Byte[] staticEntropy)
        {
            try
            {
                protectedData.CheckNullArgument(nameof(protectedData));
                staticEntropy.CheckNullArgument(nameof(staticEntropy));

                protectedData = ProtectedDataHelper.UnprotectInternal(protectedData);

                using var memoryStream = new MemoryStream(protectedData, false);
                using var reader = new BinaryReader(memoryStream);
                // Each failed frame check returns null without tracing; a frame cut short throws
                // EndOfStreamException, which the catch turns into null.
                if (reader.ReadUInt32() != ProtectedDataHelper.ProtectedDataHeader)
                {
                    return null;
                }
                if (reader.ReadUInt32() != protectedData.Length)
                {
                    return null;
                }
                var dynamicEntropyLength = reader.ReadInt32();
                var dynamicEntropy = reader.ReadBytes(dynamicEntropyLength);
                var protectedDataLength = reader.ReadInt32();
                protectedData = reader.ReadBytes(protectedDataLength);
                if (reader.ReadUInt32() != ProtectedDataHelper.ProtectedDataVersion1)
                {
                    return null;
                }

                var randomisedEntropy = staticEntropy.Append(dynamicEntropy);
                return ProtectedDataHelper.UnprotectInternal(protectedData, randomisedEntropy);
            }
            catch (Exception exception)
            {
                Tracer.Warning(exception, "Failed to deserialize protected data");
                return null;
            }
        }

        private static Byte[] UnprotectInternal(Byte[] protectedData, Byte[] entropy = null)
        {
            if (Helpers.IsWindows())
            {
                return ProtectedData.Unprotect(protectedData, entropy, ProtectedDataHelper.DataProtectionScope);
            }

            var unprotectedDataString = AesString.Decrypt(Encoding.UTF8.GetString(protectedData), ProtectedDataHelper.EncryptionKey);
            return Convert.FromBase64String(unprotectedDataString);
        }

        //-- Reading and writing protected data from/to fileName
        public static T ReadFromFile<T>(String fileName, Byte[] staticEntropy)
            where T : class
        {
            try
            {
                // A missing file, unreadable text or failed unprotect gives null for T. Exceptions
                // from decoding, decryption or JSON are traced and also give null.
                if (!IoHelpers.FileExists(fileName) ||
                    IoHelpers.ReadTextFile(fileName) is not { } protectedString ||
                    ProtectedDataHelper.Unprotect(protectedString, staticEntropy) is not { } dataString)
                {
                    return default;
                }

                return JsonHelpers.DeserializeObject<T>(dataString);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"{nameof(ProtectedDataHelper)}: Failed to read {fileName}");
                return default;
            }
        }

        public static Boolean WriteToFile(Object data, String fileName, Byte[] staticEntropy)
        {
            try
            {
                // Any exception while serialising, protecting or writing is traced below and gives
                // false.
                if (ProtectedDataHelper.Protect(JsonHelpers.SerializeObject(data), staticEntropy) is not { } dataString)
                {
                    return false;
                }

                return IoHelpers.WriteTextFile(fileName, dataString);
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"{nameof(ProtectedDataHelper)}: Failed to write {fileName}");
                return false;
            }
        }
    }
}
