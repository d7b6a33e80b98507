/*
 * Encrypts and decrypts strings with the Rijndael algorithm, using a key derived from the shared
 * secret and the fixed Salt through Rfc2898DeriveBytes, and carries the result as Base64 text.
 * Encrypt writes a length-prefixed IV in front of the ciphertext, and Decrypt reads that prefix
 * back to rebuild the IV. The two methods must therefore agree on this layout, the salt and the
 * key size. Both throw on null input or an empty secret, return an empty string for empty input,
 * and log any other failure and return null.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public static class AesString
    {
        /// <summary>
        /// Both methods derive the key with this salt, so changing it makes every string encrypted
        /// earlier undecryptable.
        /// </summary>
        private static readonly Byte[] Salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };  //8 bytes / 64 bits

        public static String Encrypt(String plainText, String sharedSecret)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException(nameof(plainText));
            }
            if (String.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException(nameof(sharedSecret));
            }

            // Null was already rejected, so only "" reaches here; it round-trips as "" without any
            // encryption.
            if (String.IsNullOrEmpty(plainText))
            {
                return String.Empty;
            }

            try
            {
                using var aesAlgorithm = new RijndaelManaged();
                var key = new Rfc2898DeriveBytes(sharedSecret, Salt);

                // RijndaelManaged defaults to a 256-bit key, so 32 bytes are derived; Decrypt
                // derives the same bytes from the same secret and salt.
                aesAlgorithm.Key = key.GetBytes(aesAlgorithm.KeySize / 8);

                // The IV is never set here, so the algorithm object supplies a random one, and the
                // same text encrypts differently on each call.
                var encryptor = aesAlgorithm.CreateEncryptor(aesAlgorithm.Key, aesAlgorithm.IV);

                using var memoryStream = new MemoryStream();
                // leaveOpen keeps memoryStream usable for the CryptoStream below; the prefix is a
                // 4-byte Int32 length followed by the IV bytes.
                using (var binaryWriter = new BinaryWriter(memoryStream, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    //prepend the IV
                    binaryWriter.Write(aesAlgorithm.IV.Length);
                    binaryWriter.Write(aesAlgorithm.IV, 0, aesAlgorithm.IV.Length);
                }

                // Disposing the CryptoStream writes the final padded block, so the ToArray below
                // must come after these blocks close; MemoryStream.ToArray still works after the
                // stream is closed.
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                using (var streamWriter = new StreamWriter(cryptoStream))
                {
                    //encrypt
                    streamWriter.Write(plainText);
                }

                // Example: a 5-character ASCII text gives 4 length bytes + 16 IV bytes + 16 padded
                // cipher bytes = 36 bytes, which is 48 Base64 characters.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "TryEncrypt");
                // Null separates a failure from the empty-string result for empty input.
                return null;
            }
        }

        public static String Decrypt(String encryptedText, String sharedSecret)
        {
            if (encryptedText == null)
            {
                throw new ArgumentNullException(nameof(encryptedText));
            }
            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException(nameof(sharedSecret));
            }

            if (String.IsNullOrEmpty(encryptedText))
            {
                return String.Empty;
            }

            try
            {
                // Malformed Base64 throws FormatException here, which the catch below turns into
                // null.
                using var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText));
                using var aesAlgorithm = new RijndaelManaged();
                var key = new Rfc2898DeriveBytes(sharedSecret, Salt);

                aesAlgorithm.Key = key.GetBytes(aesAlgorithm.KeySize / 8);

                //get first bytes of IV and use it to decrypt
                using (var binaryReader = new BinaryReader(memoryStream, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    // This reads the length prefix written by Encrypt; an IV whose length does not
                    // fit the block size throws when assigned, and that exception also ends in
                    // null.
                    var ivLength = binaryReader.ReadInt32();
                    aesAlgorithm.IV = binaryReader.ReadBytes(ivLength);

                    if (aesAlgorithm.IV.Length != ivLength)
                    {
                        throw new EndOfStreamException("Failed to read initialization vector (IV) from byte array");
                    }
                }

                var decryptor = aesAlgorithm.CreateDecryptor(aesAlgorithm.Key, aesAlgorithm.IV);

                //decrypt
                using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // StreamReader decodes as UTF-8 by default, matching the default encoding of the
                // StreamWriter in Encrypt; a wrong secret usually shows up as a padding error
                // during ReadToEnd.
                using var streamReader = new StreamReader(cryptoStream);

                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "TryDecrypt");
                return null;
            }
        }
    }
}
