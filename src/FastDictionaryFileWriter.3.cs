/*
 * Builds a dictionary file by appending one masked record per new key, then finishes the header
 * and an address table on Close. Add writes each record at the current stream position and stores
 * that position under the key's 64-bit hash in a sorted map. Close writes the table in ascending
 * hash order after the last record and stores its offset and the entry count in the header. It
 * then reopens the file twice, once to hash it from 0x1A and once to write the size and hash at
 * offset 0. Dispose releases the streams without writing the table or header.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    //#############################################################################################################################
    public sealed class FastDictionaryFileWriter : IDisposable
    {
        private String                         path;
        private FileStream                 fileStream;
        private BinaryWriter           binaryWriter;
        /// <summary>
        /// Maps each key hash to its record offset, sorted so Close writes the table in ascending
        /// hash order; its size is also the entry count stored in the header.
        /// </summary>
        private readonly SortedDictionary<UInt64, UInt32> dataAddress = new SortedDictionary<UInt64, UInt32>();
        private readonly Random                   random      = new Random();

        //#########################################################################################################################
        public Int32 EntryCount
        {
            get { return this.dataAddress.Count;   }
        }

        //#########################################################################################################################
        public FastDictionaryFileWriter()
        {
        }

        //#########################################################################################################################
        public void Dispose()
        {
            try
            {
                if (this.binaryWriter != null
                )
                {
                    this.binaryWriter.Dispose();
                    this.binaryWriter = null;
                }

                if (this.fileStream != null
                )
                {
                    this.fileStream.Dispose();
                    this.fileStream = null;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileWriter: Unable to close the file due to error");
            }
        }

        //#########################################################################################################################
        public Boolean Close()
        {
            try
            {
                Int64 offset;
                UInt64 hash;
                Int64 fileSize;

                Tracer.Verbose("FastDictionaryFileWriter: Closing the dictionary file \"" + this.path + "\"");

                while (true)
                {
                    // The table starts where the last record ends. For example, records ending at
                    // offset 100 with two entries put the 24-byte table at 100 and give a 124-byte
                    // file.
                    offset = this.binaryWriter.BaseStream.Position;
                    this.binaryWriter.Seek(0x2B, SeekOrigin.Begin);
                    this.binaryWriter.Write((UInt32)offset);

                    this.binaryWriter.Seek(0x1A, SeekOrigin.Begin);
                    this.binaryWriter.Write((UInt32)this.dataAddress.Count);
                    // Seek returns to the saved end of the records so the table follows them
                    // directly.
                    this.binaryWriter.Seek((Int32)offset, SeekOrigin.Begin);

                    foreach (var da in this.dataAddress)
                    {
                        this.binaryWriter.Write(da.Key);
                        this.binaryWriter.Write(da.Value);
                    }
                    this.binaryWriter.Flush();

                    this.fileStream.Flush();

                    this.binaryWriter.Dispose();
                    this.binaryWriter = null;

                    this.fileStream.Dispose();
                    this.fileStream = null;

                    // The hash is taken only after the table, count and table offset are written
                    // and the writer is disposed, since all of them lie inside the hashed range
                    // from 0x1A. The size and hash written next, at bytes 0 to 11, fall outside
                    // that range.
                    using (var fsr = new FileStream(this.path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        fsr.Seek(0x1A, SeekOrigin.Begin);
                        hash = fsr.GetKnuthHash();
                    }

                    using (var fsu = new FileStream(this.path, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        fileSize = fsu.Length;

                        using (var bw = new BinaryWriter(fsu))
                        {
                            bw.Seek(0, SeekOrigin.Begin);
                            bw.Write((UInt32)fileSize);
                            bw.Write(hash);
                        }
                    }

                    Tracer.Verbose("FastDictionaryFileWriter: Dictionary file has been created");
                    break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileWriter: Unable to close the file due to error");
                return false;
            }
        }

        //#########################################################################################################################
        public Boolean Add(Byte[] key, Byte[] value)
        {
            try
            {
                key.CheckNullArgument(nameof(key));

                while (true)
                {
                    var hash = key.GetKnuthHash();
                    // A hash already seen is reported as success without writing anything, so the
                    // first value added for a key, or for any key with the same hash, is kept.
                    if (this.dataAddress.ContainsKey(hash))
                    {
                        return true;
                    }

                    this.dataAddress[hash] = (UInt32)this.binaryWriter.BaseStream.Position;

                    Byte xorCode = 0;

                    // Draws random bytes until the code has a bit set in both 0x45 and 0x13, so 0
                    // is never used. For example, 0x04 fails the 0x13 test, while 0x46 passes with
                    // 0x44 and 0x02.
                    while ((xorCode & 0x45) == 0 || (xorCode & 0x13) == 0)
                    {
                        xorCode = (Byte)(this.random.Next() & 0xFF);
                    }

                    this.binaryWriter.Write(xorCode);

                    // A null value is written as length zero with no bytes, which the reader
                    // returns as an empty array.
                    this.binaryWriter.Write((UInt32)(value?.Length ?? 0));
                    if (value != null
                    )
                    {
                        value.Xor(xorCode);
                        this.binaryWriter.Write(value);
                    }

                    // The hash was taken before this Xor, so the table holds the hash of the key
                    // as passed in, which matches the hash the reader computes from the caller's
                    // key.
                    key.Xor(xorCode);

                    this.binaryWriter.Write((UInt32)(key?.Length));
                    this.binaryWriter.Write(key);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileWriter: Unable to add an entry due to error");
                return false;
            }
        }

        //#########################################################################################################################
        public Boolean Add(String key, String value)
        {
            try
            {
                Byte[] valueInUTF8 = null;

                while (true)
                {
                    if (value != null)
                    {
                        valueInUTF8 = Encoding.UTF8.GetBytes(value);
                        break;
                    }

                    valueInUTF8 = null;
                    break;
                }

                // A null key makes Encoding.UTF8.GetBytes throw, and the catch turns that into
                // false; a null value is passed on as a null array.
                var keyInUTF8 = Encoding.UTF8.GetBytes(key);
                return this.Add(keyInUTF8, valueInUTF8);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileWriter: Unable to add a string entry due to error");
                return false;
            }
        }
    }
}
