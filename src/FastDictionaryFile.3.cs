/*
 * Checks whether a file has the layout that FastDictionaryFileWriter produces, logging the reason
 * and returning false at the first failed check. Test opens the file with no sharing and checks
 * its minimum size and the two signature bytes at 0x27. It then compares the UInt32 size at offset
 * 0 and the UInt64 hash at offset 4 with the real length and with a hash taken from offset 0x1A to
 * the end. The version bytes and the entry count at 0x1A are only logged, and any exception is
 * logged as a warning and gives false.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    //#############################################################################################################################
    public static class FastDictionaryFile
    {
        public const byte Signature1 = 0xFA;

        public const byte Signature2 = 0xC0;

        public const byte VersionMajor = 0x01;

        public const byte VersionMinor = 0x00;

        //#########################################################################################################################
        public static Boolean Test(String dictionaryFilePath)
        {
            // The while loop below runs a single pass: each failed check returns from inside it,
            // and the break ends it on success.
            try
            {
                Tracer.Verbose(String.Concat("FastDictionaryFile: Testing the file \"", dictionaryFilePath, "\""));

                while (true)
                {
                    using (var fs = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        var fileSize = fs.Length;
                        if (fileSize < 0x1B)
                        {
                            Tracer.Error("FastDictionaryFile: Invalid size of the file");
                            return false;
                        }

                        // The signature pair sits at 0x27 and 0x28, with the major and minor
                        // version at 0x29 and 0x2A. On a file too short to reach them, ReadByte
                        // returns -1, which never equals a signature byte.
                        fs.Seek(0x27, SeekOrigin.Begin);

                        if (fs.ReadByte() != Signature1 || fs.ReadByte() != Signature2)
                        {
                            Tracer.Error("FastDictionaryFile: The format signature is incorrect");
                            return false;
                        }

                        Tracer.Verbose("FastDictionaryFile: Signature is OK");

                        Tracer.Verbose($"FastDictionaryFile: Version: {fs.ReadByte()}.{fs.ReadByte()}");

                        UInt64 fileHash;

                        // Hashing starts at 0x1A, so the size and hash fields in bytes 0 to 11 lie
                        // outside the hashed range. The writer hashes from the same offset before
                        // it fills those fields in.
                        fs.Seek(0x1A, SeekOrigin.Begin);
                        fileHash = fs.GetKnuthHash();

                        using (var br = new BinaryReader(fs))
                        {
                            fs.Seek(0, SeekOrigin.Begin);

                            if ((Int64)br.ReadUInt32() != fileSize)
                            {
                                Tracer.Error("FastDictionaryFile: The file size in the header differs from the actual size");
                                return false;
                            }

                            if (br.ReadUInt64() != fileHash)
                            {
                                Tracer.Error("FastDictionaryFile: The hash sum in the header differs from the actual hash sum");
                                return false;
                            }

                            Tracer.Verbose("FastDictionaryFile: The file size and hash sum are correct");

                            fs.Seek(0x1A, SeekOrigin.Begin);
                            var entryCount = br.ReadUInt32();

                            Tracer.Verbose($"FastDictionaryFile: The calculated hash sum: {entryCount}");
                        }
                    }

                    Tracer.Verbose("FastDictionaryFile: The file format is OK");
                    break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFile: Unable to perform a test due to error");
                return false;
            }
        }
    }
}
