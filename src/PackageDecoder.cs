/*
 * Unpacks a package stream into a MemoryStream positioned at 0. A masked header read first yields
 * the flags, an algorithm code and the key; the rest of the source is then decrypted, inflated,
 * both, or copied as it is, depending on the flags. The source is read to its end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal class PackageDecoder
{
    static PackageDecoder()
    {
    }
    public static Stream DecodePackage(Stream source)
    {
        BinaryReader input = new BinaryReader(source);
        int headerLength = input.ReadUInt16();
        byte[] header = new byte[headerLength];
        input.Read(header, 0, headerLength);
        int ivLength = input.ReadByte();
        byte[] iv = new byte[ivLength];
        input.Read(iv, 0, iv.Length);
        // The header is unmasked by XOR with the IV repeated: with a 4-byte IV, header byte 9 uses
        // IV byte 1. An IV length of 0 with a non-empty header throws DivideByZeroException.
        for (int i = 0; i < headerLength; ++i)
        {
            header[i] = (byte)(header[i] ^ iv[i % ivLength]);
        }
        byte flags = 0;
        SymmetricAlgorithm algorithm = null;
        BinaryReader headerReader = new BinaryReader(new MemoryStream(header, false));
        try
        {
            // The leading string is read only to move past it.
            headerReader.ReadString();
            flags = headerReader.ReadByte();
            byte algorithmCode = headerReader.ReadByte();
            byte keyOffset = headerReader.ReadByte();
            int keyLength = headerReader.ReadByte();
            byte[] key = new byte[keyLength];
            headerReader.Read(key, 0, keyLength);
            // Key offsets of 64 or more take the key from this assembly's public key at keyOffset
            // + 12; without a public key the call throws InvalidOperationException.
            if (keyOffset < 64)
            {
                headerReader.Read(key, 0, keyLength);
            }
            else
            {
                byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (publicKey == null)
                {
                    throw new InvalidOperationException();
                }
                Buffer.BlockCopy(publicKey, keyOffset + 12, key, 0, keyLength);
            }
            algorithm = CreateAlgorithm(algorithmCode);
            // The IV and key must fit the chosen algorithm's sizes, or these setters throw
            // CryptographicException.
            algorithm.IV = iv;
            algorithm.Key = key;
        }
        finally
        {
            if (headerReader != null)
            {
                ((IDisposable)headerReader).Dispose();
            }
        }
        MemoryStream output = new MemoryStream();
        // Flag bit 2 decrypts the remaining source, and bit 1 then inflates the decrypted bytes in
        // a second pass; disposing the CryptoStream also closes the source.
        if ((flags & 2) != 0)
        {
            CryptoStream decrypted = new CryptoStream(input.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read);
            try
            {
                CopyStreamFully(decrypted, output);
            }
            finally
            {
                if (decrypted != null)
                {
                    ((IDisposable)decrypted).Dispose();
                }
            }
            if ((flags & 1) != 0)
            {
                output.Position = 0L;
                MemoryStream inflated = new MemoryStream();
                Inflater.CopyStreamChunked(output, inflated);
                output = inflated;
            }
        }
        else
        {
            // Unencrypted data is inflated only when flags is exactly 1; any other value is copied
            // unchanged.
            if (flags == 1)
            {
                Inflater.CopyStreamChunked(input.BaseStream, output);
            }
            else
            {
                CopyStreamFully(input.BaseStream, output);
            }
        }
        output.Position = 0L;
        return output;
    }
    /// <summary>
    /// Maps algorithm codes 1 to 6 to a new cipher instance; any other code throws
    /// NotSupportedException.
    /// </summary>
    public static SymmetricAlgorithm CreateAlgorithm(byte code)
    {
        switch (code)
        {
            case 1:
                return DES.Create();
            case 2:
                return Aes.Create();
            case 3:
                return TripleDES.Create();
            case 4:
                return Rijndael.Create();
            case 5:
                return RC2.Create();
            case 6:
                return new XorCipher();
            default:
                throw new NotSupportedException(string.Format("Not supported encryption code {0}", code));
        }
    }
    /// <summary>
    /// Copies in 4096-byte reads until Read returns 0; the source is not rewound first.
    /// </summary>
    public static void CopyStreamFully(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        while (true)
        {
            int read = source.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, read);
        }
    }
}
