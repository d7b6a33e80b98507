/*
 * Validates a dictionary file's header before anything reads it. The file starts with a UInt32
 * file size at offset 0 and a UInt64 hash at offset 4. An entry count sits at 39, and two
 * signature bytes then two version bytes sit at 51. Test reads these from an exclusive read-only
 * stream and returns false instead of throwing on any mismatch or exception.
 */
using System;
using System.IO;

namespace Zalbevan
{
    public static class FastDictionaryFile
    {
        public const byte Signature1 = 0xFA;
        public const byte Signature2 = 0xC0;

        public const byte VersionMajor = 1;
        public const byte VersionMinor = 0;

        /// <summary>
        /// Checks run in a fixed order: size, then signature, then stored length, then hash. The
        /// count and version are read only to be logged.
        /// </summary>
        public static Boolean Test(String dictionaryFilePath)
        {
            UInt64 hash;
            UInt32 count;

            try
            {
                Tracer.Verbose($"FastDictionaryFile::Test() - dictionaryFilePath: {dictionaryFilePath}");

                using (var dictionaryFileStream = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    var fileSize = dictionaryFileStream.Length;
                    // Files under 40 bytes fail here. A file of 40 to 52 bytes still reaches the
                    // signature check, where ReadByte returns -1 past the end and so fails the
                    // compare.
                    if (fileSize < 40)
                    {
                        Tracer.Error("FastDictionaryFile::Test() - invalid file size");
                        return false;
                    }

                    dictionaryFileStream.Seek(51, SeekOrigin.Begin);

                    if (dictionaryFileStream.ReadByte() != Signature1 || 
                        dictionaryFileStream.ReadByte() != Signature2)
                    {
                        Tracer.Error("FastDictionaryFile::Test() - signature not ok");
                        return false;
                    }

                    Tracer.Verbose($"FastDictionaryFile::Test() - 1st signature OK");
                    Tracer.Verbose($"FastDictionaryFile::Test() version: {dictionaryFileStream.ReadByte()}.{dictionaryFileStream.ReadByte()}");

                    // The hash is taken with the stream at offset 39, the same place the writer
                    // starts, so the size and hash fields at 0 to 11 never feed into it.
                    dictionaryFileStream.Seek(39, SeekOrigin.Begin);
                    hash = dictionaryFileStream.GetKnuthHash();

                    using (var binaryReader = new BinaryReader(dictionaryFileStream))
                    {
                        // Hashing moved the stream, so it must go back to 0 before the size field
                        // can be read.
                        dictionaryFileStream.Seek(0, SeekOrigin.Begin);
                       
                        if (binaryReader.ReadUInt32() != fileSize)
                        {
                            Tracer.Error("FastDictionaryFile::Test() - length not ok");
                            return false;
                        }

                        if (binaryReader.ReadUInt64() != hash)
                        {
                            Tracer.Error("FastDictionaryFile::Test() - hash not ok");
                            return false;
                        }

                        Tracer.Verbose("FastDictionaryFile::Test() - length, hash OK");

                        dictionaryFileStream.Seek(39, SeekOrigin.Begin);
                        count = binaryReader.ReadUInt32();

                        Tracer.Verbose($"{count} entries - FastDictionaryFile::Test()");
                    }
                }

                Tracer.Verbose("FastDictionaryFile::Test() - Success");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFile::Test()");
                return false;
            }
        }
    }
}
