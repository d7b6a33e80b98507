/*
 * Builds a dictionary file by appending one record per distinct key hash. Add writes each record
 * at the current stream position and remembers that position under the key's hash. Close then
 * appends the table after the last record and patches the entry count, file size and hash into the
 * header. Dispose only releases the handles, so a file is complete only when Close succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalbevan
{
    public sealed class FastDictionaryFileWriter : IDisposable
    {
        /// <summary>
        /// Sorted by hash, so Close writes the table in ascending hash order.
        /// </summary>
        private readonly SortedDictionary<UInt64, UInt32> _offsetDictionary = new SortedDictionary<UInt64, UInt32>();
        private readonly Random _random = new Random();

        private String _path;
        private FileStream _fileStream;
        private BinaryWriter _binaryWriter;

        public Int32 EntryCount => this._offsetDictionary.Count;

        public FastDictionaryFileWriter() { }

        public void Dispose()
        {
            try
            {
                this._binaryWriter?.Dispose();
                this._binaryWriter = null;

                this._fileStream?.Dispose();
                this._fileStream = null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileWriter::Dispose()");
            }
        }

        public Boolean Close()
        {
            Int64 offset;
            UInt64 hash;
            FileStream fileStream;
            Int64 fileSize;

            try
            {
                Tracer.Verbose($"FastDictionaryFileWriter::Close() - filePath: {this._path}");

                offset = this._binaryWriter.BaseStream.Position;

                // The position after the last record becomes the table offset, stored at 55. It
                // and every record offset are cast to UInt32, so the file must stay under 4 GiB
                // for them to be exact.
                _ = this._binaryWriter.Seek(55, SeekOrigin.Begin);
                this._binaryWriter.Write((UInt32)offset);

                _ = this._binaryWriter.Seek(39, SeekOrigin.Begin);
                this._binaryWriter.Write((UInt32)this._offsetDictionary.Count);
                _ = this._binaryWriter.Seek((Int32)offset, SeekOrigin.Begin);

                // Each table entry is the UInt64 hash followed by the UInt32 record offset, 12
                // bytes in all.
                foreach (var entry in this._offsetDictionary)
                {
                    this._binaryWriter.Write(entry.Key);
                    this._binaryWriter.Write(entry.Value);
                }
                this._binaryWriter.Flush();

                this._fileStream.Flush();
                this._binaryWriter.Dispose();
                this._binaryWriter = null;
                this._fileStream.Dispose();
                this._fileStream = null;

                hash = 0;

                // The hash is computed from offset 39 only after the table and count are on disk.
                // Size and hash then go at 0 and 4, outside that range, so writing them keeps the
                // hash valid.
                using (fileStream = new FileStream(this._path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    _ = fileStream.Seek(39, SeekOrigin.Begin);
                    hash = fileStream.GetKnuthHash();
                }

                using (fileStream = new FileStream(this._path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    fileSize = fileStream.Length;

                    using (var binaryWriter = new BinaryWriter(fileStream))
                    {
                        _ = binaryWriter.Seek(0, SeekOrigin.Begin);
                        binaryWriter.Write((UInt32)fileSize);
                        binaryWriter.Write(hash);
                    }
                }

                Tracer.Verbose("FastDictionaryFileWriter::Close() - Success");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"FastDictionaryFileWriter::Close()");
                return false;
            }
        }

        public Boolean Add(Byte[] key, Byte[] value)
        {
            Byte xor;
            UInt64 hash;

            try
            {
                key.CheckNullArgument(nameof(key));

                hash = key.GetKnuthHash();

                // The first key with a given hash wins. A repeated key, or a different key that
                // collides on the hash, is reported as added but its value is dropped.
                if (this._offsetDictionary.ContainsKey(hash))
                {
                    return true;
                }

                this._offsetDictionary[hash] = (UInt32)this._binaryWriter.BaseStream.Position;

                // Draws random bytes until one has a bit set in 0xC0 and a bit set in 0x14. For
                // example, 0x40 is rejected because 0x40 & 0x14 is 0, while 0x44 is kept, so the
                // byte is never 0.
                xor = 0;
                while ((xor & 0xC0) == 0 || (xor & 0x14) == 0)
                {
                    xor = (Byte)(this._random.Next() & 0xFF);
                }

                this._binaryWriter.Write(xor);

                // A null value is written as length 0 with no bytes, so it reads back as an empty
                // array.
                this._binaryWriter.Write((UInt32)(value?.Length ?? 0));
                if (value != null)
                {
                    value = (Byte[])value.Clone();
                    value.Xor(xor);
                    this._binaryWriter.Write(value);
                }

                // The key is scrambled with the same byte and stored after the value with its own
                // length. The reader never reads it and relies only on the hash, which was taken
                // before this step.
                key = (Byte[])key.Clone();
                key.Xor(xor);
                this._binaryWriter.Write((UInt32)(key?.Length ?? 0));
                this._binaryWriter.Write(key);

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"FastDictionaryFileWriter::Add()");
                return false;
            }
        }

        public Boolean Add(String key, String value)
        {
            Byte[] keyBytes;
            Byte[] valueBytes;

            try
            {
                valueBytes = value == null
                                ? null
                                : Encoding.UTF8.GetBytes(value);

                // A null key makes Encoding.UTF8.GetBytes throw, which is caught below and
                // reported as false.
                keyBytes = Encoding.UTF8.GetBytes(key);

                return this.Add(keyBytes, valueBytes);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"FastDictionaryFileWriter::Add()");
            }

            return false;
        }
    }
}
