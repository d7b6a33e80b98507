/*
 * Turns a string into a Base64 token and back with Rijndael, using a key derived from a shared
 * secret and _salt. Encrypt writes a length-prefixed IV followed by the ciphertext, and Decrypt
 * reads that same layout back, so the two must change together. Both throw on null text or an
 * empty secret, map empty text to empty output, and trace and return null on any other failure.
 */
namespace Zalbevan
{
  using System;
  using System.IO;
  using System.Security.Cryptography;

  public static class AesString
  {
    /// <summary>
    /// Both methods share this salt, so one secret derives the same key on each side; changing it
    /// leaves earlier tokens undecryptable.
    /// </summary>
    private static readonly Byte[] _salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Encrypt a string with an AES key.
    /// </summary>
    /// <param name="plainText">String to encrypt.</param>
    /// <param name="sharedSecret">AES key.</param>
    /// <returns>Returns encrypted string.</returns>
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

      var retval = String.Empty;
      try
      {
        // declare the RijndaelManaged object used to encrypt the data.
        using (var aesManaged = new RijndaelManaged())
        {
          // generate the key from the shared secret and the salt
          var key = new Rfc2898DeriveBytes(sharedSecret, _salt);

          // Create a RijndaelManaged object with the specified key and IV.
          aesManaged.Key = key.GetBytes(aesManaged.KeySize / 8);
          // Get an encryptor instance
          var cryptoTransform = aesManaged.CreateEncryptor(aesManaged.Key, aesManaged.IV);

          // Create the streams used for encryption
          using (var memoryStream = new MemoryStream())
          {
            // prepend the IV
            using (var binaryWriter = new BinaryWriter(memoryStream, System.Text.Encoding.UTF8, true))
            {
              // The header is a 4-byte Int32 length and then the IV itself, which is 4 + 16 bytes
              // with the default 128-bit block.
              binaryWriter.Write(aesManaged.IV.Length);
              binaryWriter.Write(aesManaged.IV, 0, aesManaged.IV.Length);
            }

            using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
            {
              using (var streamWriter = new StreamWriter(cryptoStream))
              {
                streamWriter.Write(plainText);
              }
            }

            // ToArray runs only after the CryptoStream is disposed, which writes the final padded
            // block; "abc" gives 20 header bytes plus one 16-byte block, so 36 bytes or 48 Base64
            // characters.
            retval = Convert.ToBase64String(memoryStream.ToArray());
          }
        }
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "[Aes] encryption failed!");
        return null;
      }

      return retval;
    }


    /// <summary>
    /// Decrypt a string with an AES key.
    /// </summary>
    /// <param name="encryptedText">String to decrypt.</param>
    /// <param name="sharedSecret">AES key.</param>
    /// <returns>Returns decrypted string.</returns>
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

      try
      {
        // declare the memory stream derived from the encrypted data
        using (var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
        {
          // declare the RijndaelManaged object used to decrypt the data
          using (var aesManaged = new RijndaelManaged())
          {
            // generate the key from the shared secret and the salt
            var key = new Rfc2898DeriveBytes(sharedSecret, _salt);
            aesManaged.Key = key.GetBytes(aesManaged.KeySize / 8);

            // leaveOpen keeps memoryStream open and positioned just past the IV, where the
            // CryptoStream below starts reading ciphertext.
            using (var binaryReader = new BinaryReader(memoryStream, System.Text.Encoding.UTF8, true))
            {
              var iVLength = binaryReader.ReadInt32();
              // ReadBytes returns fewer bytes at end of stream, which the length check turns into
              // an exception; a negative length or an IV of the wrong size also throws, and all of
              // these end in the catch as null.
              aesManaged.IV = binaryReader.ReadBytes(iVLength);
              if (aesManaged.IV.Length != iVLength)
              {
                throw new EndOfStreamException("cannot read all of the iv");
              }
            }

            var cryptoTransform = aesManaged.CreateDecryptor(aesManaged.Key, aesManaged.IV);

            using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
            {
              using (var streamReader = new StreamReader(cryptoStream))
              {
                return streamReader.ReadToEnd();
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "[Aes] decryption failed");
        return null;
      }
    }
  }
}
