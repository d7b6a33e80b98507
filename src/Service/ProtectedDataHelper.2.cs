/*
 * Encrypts strings and byte arrays in two layers and stores JSON-serialized objects in files in
 * that form. Protect first encrypts the payload with the caller's static entropy plus 20 fresh
 * random bytes. It then writes a framed record carrying those random bytes and the ciphertext, and
 * encrypts the whole record again without entropy. Unprotect reverses both steps and checks the
 * frame. On Windows each layer uses DPAPI for the current user; elsewhere it uses an AES string
 * routine keyed by StaticEntropyString. Failures are logged and reported as null or false, except
 * for null string arguments.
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
        /// Used as the AES key on non-Windows platforms only.
        /// </summary>
        private const String StaticEntropyString = "YOUR_STATIC_ENCRYPTION_KEY";

        // Layout: marker, total length, random entropy length, random entropy, protected data length, protected data, end marker
        private const UInt32 ProtectedDataMarker = 0x42759840;

        private const UInt32 ProtectedDataEndMarker = 0x53963702;

        /// <summary>
        /// CurrentUser scope means data protected on Windows can be unprotected only under the same
        /// user account.
        /// </summary>
        private static readonly DataProtectionScope DefaultProtectionScope = DataProtectionScope.CurrentUser;

        /// <summary>
        /// A null string throws here, outside the try of the byte overload; any other failure gives
        /// null.
        /// </summary>
        public static String Protect(String unprotectedString, Byte[] staticEntropy)
        {
            unprotectedString.CheckNullArgument(nameof(unprotectedString));
            var protectedData = ProtectedDataHelper.Protect(Encoding.UTF8.GetBytes(unprotectedString), staticEntropy);
            return protectedData == null ? null : Convert.ToBase64String(protectedData);
        }

        /// <summary>
        /// Returns null after a warning on any failure, including null arguments, because their
        /// checks run inside the try.
        /// </summary>
        public static Byte[] Protect(Byte[] unprotectedData, Byte[] staticEntropy)
        {
            Byte[] encryptedData;
            try
            {
                unprotectedData.CheckNullArgument(nameof(unprotectedData));

                staticEntropy.CheckNullArgument(nameof(staticEntropy));
                // The random part makes two calls with the same input and entropy produce
                // different output; it is stored in the record because Unprotect needs it to
                // rebuild the entropy.
                var randomEntropy = RandomNumberGenerator.GetBytes(20);
                var fullStaticEntropy = staticEntropy.Append(randomEntropy);
                var protectedData = ProtectedDataHelper.ProtectInternal(unprotectedData, fullStaticEntropy);

                // Five 4-byte fields (two markers and three lengths) plus the two variable parts;
                // for example, 20 random bytes and a 100-byte ciphertext give 20 + 20 + 100 = 140.
                var encryptedDataLength = 5 * sizeof(UInt32) + randomEntropy.Length + protectedData.Length;
                // The stream's capacity equals the record length, so GetBuffer below returns
                // exactly the written bytes; adding a field without growing encryptedDataLength
                // would leave the buffer a different size and make Unprotect's length check fail.
                using var ms = new MemoryStream(encryptedDataLength);
                using var bw = new BinaryWriter(ms);
                bw.Write(ProtectedDataHelper.ProtectedDataMarker);
                // Written as Int32 but read back as UInt32; both take four bytes, and Unprotect
                // compares this value with the decrypted record length.
                bw.Write(encryptedDataLength);
                bw.Write(randomEntropy.Length);
                bw.Write(randomEntropy);
                bw.Write(protectedData.Length);
                bw.Write(protectedData);
                bw.Write(ProtectedDataHelper.ProtectedDataEndMarker);
                // The outer layer uses no entropy, so Unprotect can decrypt it before it knows the
                // random bytes stored inside.
                encryptedData = ProtectedDataHelper.ProtectInternal(ms.GetBuffer(), null);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Exception in ProtectedDataHelper.Protect");
                encryptedData = null;
            }

            return encryptedData;
        }

        private static Byte[] ProtectInternal(Byte[] bufferToEncrypt, Byte[] staticEntropy)
        {
            // On Windows the entropy goes to DPAPI. On other platforms the staticEntropy argument
            // plays no part: the bytes go through AesString.Encrypt as Base64, and the returned
            // string becomes UTF-8 bytes.
            if (Helpers.IsWindows())
            {
                return ProtectedData.Protect(bufferToEncrypt, staticEntropy, ProtectedDataHelper.DefaultProtectionScope);
            }
            var cipheredPassword = AesString.Encrypt(Convert.ToBase64String(bufferToEncrypt), ProtectedDataHelper.StaticEntropyString);
            return Encoding.UTF8.GetBytes(cipheredPassword);
        }

        public static String Unprotect(String protectedString, Byte[] staticEntropy)
        {
            protectedString.CheckNullArgument(nameof(protectedString));
            // Convert.FromBase64String runs here, outside the byte overload's try, so malformed
            // Base64 throws FormatException instead of returning null.
            var unprotectedData = ProtectedDataHelper.Unprotect(Convert.FromBase64String(protectedString), staticEntropy);
            return unprotectedData == null ? null : Encoding.UTF8.GetString(unprotectedData);
        }

        /// <summary>
        /// Returns null without throwing when either layer fails to decrypt, a marker or the total
        /// length does not match, or an argument is null.
        /// </summary>
        public static Byte[] Unprotect(Byte[] protectedData, Byte[] staticEntropy)
        {
            try
            {
                protectedData.CheckNullArgument(nameof(protectedData));
                staticEntropy.CheckNullArgument(nameof(staticEntropy));

                var unprotectedBuffer = ProtectedDataHelper.UnprotectInternal(protectedData, null);
                using var ms = new MemoryStream(unprotectedBuffer, false);
                using var br = new BinaryReader(ms);
                if (br.ReadUInt32() != ProtectedDataHelper.ProtectedDataMarker)
                {
                    return null;
                }

                // The stored total must equal the decrypted record length exactly, which rejects
                // truncated or padded records.
                if (br.ReadUInt32() != unprotectedBuffer.Length)
                {
                    return null;
                }
                var randomEntropyLength = br.ReadInt32();
                var randomEntropy = br.ReadBytes(randomEntropyLength);
                // If the record is short, the end-marker read below either mismatches or throws,
                // and both paths end in null.
                protectedData = br.ReadBytes(br.ReadInt32());

                if (br.ReadUInt32() != ProtectedDataHelper.ProtectedDataEndMarker)
                {
                    return null;
                }

                // Rebuilds the same combined entropy that Protect used; a different staticEntropy
                // makes the inner decrypt fail, so the method returns null.
                var fullStaticEntropy = staticEntropy.Append(randomEntropy);
                return ProtectedDataHelper.UnprotectInternal(protectedData, fullStaticEntropy);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Exception in ProtectedDataHelper.Unprotect");
                return null;
            }
        }

        /// <summary>
        /// Mirror of ProtectInternal: off Windows the input is the UTF-8 text produced by
        /// AesString.Encrypt, and decrypting it yields the Base64 of the original bytes.
        /// </summary>
        private static Byte[] UnprotectInternal(Byte[] bufferToDecrypt, Byte[] staticEntropy)
        {
            if (Helpers.IsWindows())
            {
                return ProtectedData.Unprotect(bufferToDecrypt, staticEntropy, ProtectedDataHelper.DefaultProtectionScope);
            }
            var decipheredPassword = AesString.Decrypt(Encoding.UTF8.GetString(bufferToDecrypt), ProtectedDataHelper.StaticEntropyString);
            return Convert.FromBase64String(decipheredPassword);
        }

        /// <summary>
        /// The file holds the Base64 text that WriteToFile wrote. Returns null when the file is
        /// missing, its content is null, it cannot be unprotected, or deserializing throws, and
        /// callers cannot distinguish these cases.
        /// </summary>
        public static T ReadFromFile<T>(String fileName, Byte[] staticEntropy) where T : class
        {
            T returnValue;
            try
            {
                if (!IoHelpers.FileExists(fileName))
                {
                    returnValue = null;
                }
                else
                {
                    var fileContent = IoHelpers.ReadTextFile(fileName);
                    if (fileContent == null)
                    {
                        returnValue = null;
                    }
                    else
                    {
                        var unprotectedData = ProtectedDataHelper.Unprotect(fileContent, staticEntropy);
                        returnValue = unprotectedData == null
                            ? null
                            : JsonHelpers.DeserializeObject<T>(unprotectedData);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"exception in ReadFromFile \"{fileName}\"");
                returnValue = null;
            }

            return returnValue;
        }

        /// <summary>
        /// Serializes data to JSON, protects it and writes the Base64 text; the result is true only
        /// when both protection and writing succeeded.
        /// </summary>
        public static Boolean WriteToFile(Object data, String fileName, Byte[] staticEntropy)
        {
            Boolean returnValue;
            try
            {
                var protectedData = ProtectedDataHelper.Protect(JsonHelpers.SerializeObject(data), staticEntropy);
                returnValue = protectedData != null
                    && IoHelpers.WriteTextFile(fileName, protectedData);
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"exception in WriteToFile \"{fileName}\"");
                returnValue = false;
            }

            return returnValue;
        }
    }
}
