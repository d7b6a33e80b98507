/*
 * Checks whether a file on disk has the layout the dictionary writer produces, and returns false
 * with a trace message at the first check that fails instead of throwing. It opens the file
 * exclusively, requires at least one full block, and compares two signature bytes stored just
 * before the block boundary. It then recomputes a hash over everything from the block boundary to
 * the end of the file. That hash and the file length must match the UInt32 length and UInt64 hash
 * stored at offset 0.
 */
using System;
using System.IO;

namespace Zalbevan
{
    public static class FastDictionaryFile
    {
        public const Byte Signature1 = 0xFA;
        public const Byte Signature2 = 0xC0;
        public const Byte VersionMajor = 1;
        public const Byte VersionMinor = 0;

        public static Boolean Test(String dictionaryFilePath)
        {
            try
            {
                Tracer.Verbose($"{nameof(FastDictionaryFile)}: Testing '{dictionaryFilePath}'.");

                using (FileStream stream = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    var length = stream.Length;

                    if (length < Knuth.HardDriveBlockSize)
                    {
                        Tracer.Error($"{nameof(FastDictionaryFile)}: Stream length is less than the block size.");
                        return false;
                    }

                    // The two bytes right before the block boundary hold the signatures, with
                    // Signature2 first and Signature1 second.
                    stream.Seek(Knuth.HardDriveBlockSize - (sizeof(Byte) + sizeof(Byte)), SeekOrigin.Begin);

                    if (stream.ReadByte() != Signature2)
                    {
                        Tracer.Error($"{nameof(FastDictionaryFile)}: Signature2 does not match.");
                        return false;
                    }

                    if (stream.ReadByte() != Signature1)
                    {
                        Tracer.Error($"{nameof(FastDictionaryFile)}: Signature1 does not match.");
                        return false;
                    }

                    Tracer.Verbose($"{nameof(FastDictionaryFile)}: Both signatures match.");

                    Tracer.Verbose($"{nameof(FastDictionaryFile)}: Version {stream.ReadByte()}.{stream.ReadByte()}");

                    // The hash covers only the bytes from the block boundary to the end, so the
                    // length and hash fields at offset 0 lie outside the data they describe.
                    stream.Seek(Knuth.HardDriveBlockSize, SeekOrigin.Begin);

                    var hash = stream.GetKnuthHash();

                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // The length and hash fields sit at the very start of the file, ahead of
                        // the signature bytes.
                        stream.Seek(0, SeekOrigin.Begin);

                        // The stored length is a UInt32 and is widened for the comparison with the
                        // Int64 stream length, so any difference at all fails the check.
                        var storedLength = reader.ReadUInt32();
                        if (storedLength != length)
                        {
                            Tracer.Error($"{nameof(FastDictionaryFile)}: Stream length does not match value in file header.");
                            return false;
                        }

                        var storedHash = reader.ReadUInt64();
                        if (storedHash != hash)
                        {
                            Tracer.Error($"{nameof(FastDictionaryFile)}: Stream hash does not match.");
                            return false;
                        }

                        Tracer.Verbose($"{nameof(FastDictionaryFile)}: Stream length and hash match.");

                        // The entry count is the first UInt32 after the block boundary. It is only
                        // traced here, so an empty dictionary still passes this test.
                        stream.Seek(Knuth.HardDriveBlockSize, SeekOrigin.Begin);

                        var count = reader.ReadUInt32();
                        Tracer.Verbose($"{count} entries in dictionary.");
                    }
                }

                Tracer.Verbose($"{nameof(FastDictionaryFile)}: Validation completed.");

                return true;
            }
            catch (Exception ex)
            {
                // Any I/O or read error ends up here and yields false, such as a missing file, a
                // locked file or a stream shorter than the header.
                Tracer.Warning(ex, $"{nameof(FastDictionaryFile)}: Validation failed.");
                return false;
            }
        }
    }
}
