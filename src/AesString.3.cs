/*
 * Encrypts and decrypts strings with AES, using a key derived from a shared secret by PBKDF2 with
 * one fixed class-wide salt. Encrypt emits Base64 of a 4-byte IV length, the random IV and then
 * the ciphertext, and Decrypt reads that same layout back, so the two must change together. Both
 * methods throw on a null text or an empty secret and map empty text to empty. Any other failure
 * is logged and returned as null.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public static class AesString
    {
        /// <summary>
        /// Fixed salt used in both directions; changing it makes every earlier output undecryptable
        /// with the same secret.
        /// </summary>
        private static readonly Byte[] SaltBytes = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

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

            if (String.IsNullOrEmpty(plainText))
            {
                return String.Empty;
            }

            String outStr = null;   // Encrypted string to return

            try
            {
                using(RijndaelManaged aesAlg = new RijndaelManaged())
                {
                    // find the size of the key
                    var key = new Rfc2898DeriveBytes(sharedSecret, SaltBytes);
                    // RijndaelManaged defaults to a 256-bit key, so 32 bytes are derived here; the
                    // IV stays the randomly generated one, which is why it must travel with the
                    // output.
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                    var enc = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                    using(var msEncrypt = new MemoryStream())
                    {
                        // Write the initialization vector to the stream
                        using(var bw = new BinaryWriter(msEncrypt, Encoding.UTF8, true))
                        {
                            // The writer was created with leaveOpen true, so disposing it keeps
                            // msEncrypt open for the ciphertext that follows; the Int32 prefix is
                            // 4 little-endian bytes, 16 for the default 128-bit block.
                            bw.Write(aesAlg.IV.Length);
                            bw.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                        }

                        // Disposing the CryptoStream writes the final padded block, so ToArray
                        // must run after these usings end; a closed MemoryStream still returns its
                        // bytes. A 3-character ASCII text gives 4 + 16 + 16 = 36 bytes, which is
                        // 48 Base64 characters.
                        using(var csEncrypt = new CryptoStream(msEncrypt, enc, CryptoStreamMode.Write))
                        using(var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }

                        outStr = Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
            catch(Exception ex)
            {
                // Cryptographic and stream errors are logged and reported as null rather than
                // thrown to the caller.
                Tracer.Error(ex, "Encryption Failed");
                outStr = null;
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        public static String Decrypt(String encryptedText, String sharedSecret)
        {
            if (encryptedText == null)
            {
                throw new ArgumentNullException(nameof(encryptedText));
            }

            if (String.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException(nameof(sharedSecret));
            }

            if (String.IsNullOrEmpty(encryptedText))
            {
                return String.Empty;
            }

            String plaintext = null;

            try
            {
                // Text that is not valid Base64 throws here and ends in the catch, so the result
                // is null.
                using(var msDecrypt = new MemoryStream(Convert.FromBase64String(encryptedText)))
                using(RijndaelManaged aesAlg = new RijndaelManaged())
                {
                    var key = new Rfc2898DeriveBytes(sharedSecret, SaltBytes);
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                    using(var br = new BinaryReader(msDecrypt, Encoding.UTF8, true))
                    {
                        // The prefix must equal this algorithm's own IV size; any other value, as
                        // from a corrupt or foreign payload, is treated as a read failure and
                        // yields null.
                        var ivSize = br.ReadInt32();
                        if(ivSize != aesAlg.IV.Length)
                        {
                            throw new EndOfStreamException();
                        }

                        // The reader leaves msDecrypt open and positioned just past the IV, so the
                        // CryptoStream below starts reading at the ciphertext.
                        aesAlg.IV = br.ReadBytes(ivSize);
                    }

                    var dec = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using(var csDecrypt = new CryptoStream(msDecrypt, dec, CryptoStreamMode.Read))
                    using(var srDecrypt = new StreamReader(csDecrypt))
                    {
                        // A wrong secret usually surfaces here as a padding error, which the catch
                        // turns into null.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
            catch(Exception ex)
            {
                Tracer.Error(ex, "Decryption Failed");
                plaintext = null;
            }

            return plaintext;
        }
    }
}
