/*
 * Protects byte and string payloads in two layers and can store JSON objects as protected text
 * files. Protect adds 32 fresh random bytes to the caller's static entropy and encrypts the data
 * with that combined entropy. It then packs the random bytes and ciphertext into a framed record
 * between VersionNumber and EndMarker, and encrypts the whole record again with no entropy.
 * Unprotect peels the outer layer, checks the frame, and decrypts the inner ciphertext with the
 * same combined entropy. On Windows both layers use DPAPI; elsewhere they use AesString with Key.
 * The byte-level and file methods log failures and return null or false rather than throwing.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class ProtectedDataHelper
    {
        /// <summary>
        /// With CurrentUser scope, DPAPI output can only be unprotected under the same user account
        /// that protected it.
        /// </summary>
        private const DataProtectionScope Scope = DataProtectionScope.CurrentUser;

        // written before and after the protected payload to identify the format
        private const UInt32 VersionNumber = 0x42759840;

        /// <summary>
        /// Written after the ciphertext and checked by Unprotect; if it does not match, Unprotect
        /// returns null.
        /// </summary>
        private const UInt32 EndMarker = 0x53963702;

        /// <summary>
        /// Only the non-Windows branches read this, as the AES key for both the inner and outer
        /// layers.
        /// </summary>
        private const String Key = "<aes-key-placeholder>";

        public static string Protect(string unprotectedString, Byte[] staticEntropy)
        {
            ObjectExtensions.CheckNullArgument(unprotectedString, "unprotectedString");
            // The UTF-8 bytes are protected and the result is base64 encoded, so it can be written
            // as text; Unprotect(string, ...) reverses both steps.
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(unprotectedString), staticEntropy));
        }

        public static Byte[] Protect(Byte[] unprotectedData, Byte[] staticEntropy)
        {
            try
            {
                ObjectExtensions.CheckNullArgument(unprotectedData, "unprotectedData");
                ObjectExtensions.CheckNullArgument(staticEntropy, "staticEntropy");

                // add some random entropy
                var randomEntropy = new Byte[32];
                using (var randomNumberGenerator = new RNGCryptoServiceProvider())
                {
                    randomNumberGenerator.GetBytes(randomEntropy);
                }
                // Unprotect rebuilds this combined entropy from the stored random bytes, so both
                // sides must combine static and random entropy in the same order.
                var entropy = staticEntropy.Append(randomEntropy);

                // encrypt the data using protected data (user account specific, no password)
                var encryptedData = ProtectInternal(unprotectedData, entropy);

                // create a memory stream to hold the random entropy + encrypted data
                var outputLength = 32 + randomEntropy.Length + encryptedData.Length;
                // outputLength is 64 + n for an n-byte ciphertext, but only 52 + n bytes are
                // written (four 4-byte fields, 32 random bytes, n ciphertext bytes). The buffer
                // therefore stays at its initial 64 + n size, and GetBuffer returns all of it,
                // including 12 unused trailing bytes.
                using var outputStream = new MemoryStream(outputLength);
                using var writer = new BinaryWriter(outputStream);
                writer.Write(VersionNumber);
                // Written as an Int32 and read back as a UInt32; both are 4 bytes. Unprotect
                // compares it with the length of the whole decrypted outer record.
                writer.Write(outputLength);
                writer.Write(randomEntropy.Length);
                writer.Write(randomEntropy);
                writer.Write(encryptedData.Length);
                writer.Write(encryptedData);
                writer.Write(EndMarker);
                // The outer layer uses no entropy, so Unprotect can remove it and read the random
                // entropy before it needs that entropy for the inner layer.
                var protectedData = ProtectInternal(outputStream.GetBuffer(), null);
                return protectedData;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "ProtectedDataHelper.Protect: failed to protect data");
                return null;
            }
        }

        private static Byte[] ProtectInternal(Byte[] plainText, Byte[] entropy)
        {
            // On non-Windows the plain text is base64 encoded because AesString works on strings,
            // and the entropy argument is not used on this path.
            if (Helpers.IsWindows())
            {
                return ProtectedData.Protect(plainText, entropy, Scope);
            }
            else
            {
                var base64 = AesString.Encrypt(Convert.ToBase64String(plainText), Key);
                return Encoding.UTF8.GetBytes(base64);
            }
        }

        public static string Unprotect(string protectedString, Byte[] staticEntropy)
        {
            ObjectExtensions.CheckNullArgument(protectedString, "protectedString");
            var unprotectedData = Unprotect(Convert.FromBase64String(protectedString), staticEntropy);
            return Encoding.UTF8.GetString(unprotectedData);
        }

        public static Byte[] Unprotect(Byte[] protectedData, Byte[] staticEntropy)
        {
            try
            {
                ObjectExtensions.CheckNullArgument(protectedData, "protectedData");
                ObjectExtensions.CheckNullArgument(staticEntropy, "staticEntropy");

                // Removes the outer layer first to reach the framed record written by Protect.
                var encryptedData1 = UnprotectInternal(protectedData, null);
                using var inputStream = new MemoryStream(encryptedData1, writable: false);
                using var reader = new BinaryReader(inputStream);

                // read version and check compatibility
                var versionNumber = reader.ReadUInt32();
                if (versionNumber != VersionNumber)
                {
                    return null;
                }

                // read random entropy and encrypted data
                var inputLength = reader.ReadUInt32();
                // This passes only when the decrypted record is exactly as long as the stored
                // outputLength, which includes the unused trailing bytes described in Protect.
                if (inputLength != encryptedData1.Length)
                {
                    return null;
                }
                // If the stated lengths run past the data, ReadBytes returns fewer bytes and the
                // following ReadUInt32 throws; the catch turns that into null.
                var lengthOfRandomEntropy = reader.ReadInt32();
                var randomEntropy = reader.ReadBytes(lengthOfRandomEntropy);
                var lengthOfEncryptedData = reader.ReadInt32();
                var encryptedData2 = reader.ReadBytes(lengthOfEncryptedData);
                if (reader.ReadUInt32() != EndMarker)
                {
                    return null;
                }

                // unprotect the data by providing custom entropy
                var entropy = staticEntropy.Append(randomEntropy);
                // Fails if staticEntropy differs from the value used at Protect time; on Windows
                // that throws, and the catch returns null.
                var unprotectedData = UnprotectInternal(encryptedData2, entropy);
                return unprotectedData;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "ProtectedDataHelper.Unprotect: failed to unprotect data");
                return null;
            }
        }

        private static Byte[] UnprotectInternal(Byte[] cipherText, Byte[] entropy)
        {
            if (Helpers.IsWindows())
            {
                return ProtectedData.Unprotect(cipherText, entropy, Scope);
            }
            else
            {
                var base64 = AesString.Decrypt(Encoding.UTF8.GetString(cipherText), Key);
                return Convert.FromBase64String(base64);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, when ReadTextFile gives null, when unprotecting
        /// gives null, or when any step throws; otherwise the unprotected text is deserialized from
        /// JSON as T.
        /// </summary>
        public static T ReadFromFile<T>(String fileName, Byte[] staticEntropy)
            where T : class
        {
            try
            {
                if (File.Exists(fileName) is false)
                {
                    return null;
                }

                var encryptedText = IoHelpers.ReadTextFile(fileName);
                if (encryptedText == null)
                {
                    return null;
                }

                var decryptedText = ProtectedDataHelper.Unprotect(encryptedText, staticEntropy);
                if (decryptedText == null)
                {
                    return null;
                }

                var data = JsonHelpers.DeserializeObject<T>(decryptedText);
                return data;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ProtectedDataHelper.ReadFromFile: failed to load data from '" + fileName + "'");
                return null;
            }
        }

        /// <summary>
        /// Serializes data to JSON, protects it and writes the base64 text. Returns false if
        /// protection fails or throws, otherwise the result of WriteTextFile.
        /// </summary>
        public static Boolean WriteToFile(Object data, String fileName, Byte[] staticEntropy)
        {
            try
            {
                var json = JsonHelpers.SerializeObject(data);
                var encryptedText = ProtectedDataHelper.Protect(json, staticEntropy);
                if (encryptedText == null)
                {
                    return false;
                }

                var result = IoHelpers.WriteTextFile(fileName, encryptedText);
                return result;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ProtectedDataHelper.WriteToFile: failed to save data from " + fileName);
                return false;
            }
        }
    }
}
