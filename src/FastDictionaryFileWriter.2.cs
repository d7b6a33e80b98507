/*
 * Builds a dictionary file. Add appends one scrambled record for each distinct key hash at the
 * writer's current position and remembers that position by hash. Close appends the hash-sorted
 * index and writes the entry count and index offset after the block boundary. It then reopens the
 * file, hashes everything from the block boundary onward, and stores the file length and that hash
 * at offset 0. Close must run after the last Add, because only Close writes the fields that
 * FastDictionaryFile.Test and the reader check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalbevan
{
    public sealed partial class FastDictionaryFileWriter : IDisposable
    {
        /// <summary>
        /// Maps each key hash to its record offset. Because the dictionary is sorted, Close writes
        /// the index in ascending hash order. Offsets are stored as UInt32.
        /// </summary>
        private readonly SortedDictionary<UInt64, UInt32> _sorted = new SortedDictionary<UInt64, UInt32>();

        private String _dictionaryFilePath;

        private FileStream _stream;
        private BinaryWriter _writer;

        private readonly Random _random = new Random();

        public Int32 EntryCount => _sorted.Count;

        public FastDictionaryFileWriter()
        {
            // Nothing to do
        }

        /// <summary>
        /// Unlike Close, writes no index, count, length or hash, and only releases the writer and
        /// stream.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _writer?.Dispose();
                _writer = null;

                _stream?.Dispose();
                _stream = null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileWriter)}: Disposing failed.");
            }
        }

        public Boolean Close()
        {
            try
            {
                Tracer.Verbose($"{nameof(FastDictionaryFileWriter)}: Closing '{_dictionaryFilePath}'.");

                Int64 indexOffset = 0;

                while (true)
                {
                    // The index starts where the last record ended.
                    indexOffset = _writer.BaseStream.Position;

                    // The fields after the block boundary are the entry count at +0 and the index
                    // offset at +4.
                    _writer.Seek(Knuth.HardDriveBlockSize + sizeof(UInt32), SeekOrigin.Begin);
                    _writer.Write((UInt32)indexOffset);

                    _writer.Seek(Knuth.HardDriveBlockSize, SeekOrigin.Begin);
                    _writer.Write((UInt32)_sorted.Count);

                    // Returns to the end of the records to append the index, where each entry is a
                    // UInt64 hash followed by a UInt32 offset.
                    _writer.Seek((Int32)indexOffset, SeekOrigin.Begin);

                    foreach (var kvp in _sorted)
                    {
                        _writer.Write(kvp.Key);
                        _writer.Write(kvp.Value);
                    }

                    _writer.Flush();

                    break;
                }

                _stream.Flush();

                // The writer and stream are released before the file is reopened below, because
                // those later opens use FileShare.None.
                _writer.Dispose();
                _writer = null;

                _stream.Dispose();
                _stream = null;

                var hash = 0ul;
                // The hash covers the block boundary to the end, including the index, count and
                // offset just written, so it has to be computed after all of them.
                using (var reader = new FileStream(_dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    reader.Seek(Knuth.HardDriveBlockSize, SeekOrigin.Begin);
                    hash = reader.GetKnuthHash();
                }

                using (var writer = new FileStream(_dictionaryFilePath, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    var length = writer.Length;

                    using (var binaryWriter = new BinaryWriter(writer))
                    {
                        // Length and hash go at offset 0, which is before the block boundary and
                        // outside the hashed range, so writing them leaves the hash valid.
                        binaryWriter.Seek(0, SeekOrigin.Begin);

                        binaryWriter.Write((UInt32)length);
                        binaryWriter.Write(hash);
                    }
                }

                Tracer.Verbose($"{nameof(FastDictionaryFileWriter)}: Closed.");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileWriter)}: Closing failed.");
                return false;
            }
        }

        public Boolean Add(Byte[] key, Byte[] value)
        {
            try
            {
                key.CheckNullArgument(nameof(key));

                while (true)
                {
                    var hash = key.GetKnuthHash();

                    // A key whose hash is already present writes nothing and still returns true,
                    // so the first value added for that hash is kept.
                    if (_sorted.ContainsKey(hash))
                    {
                        break;
                    }

                    // The record's offset is captured before any of its bytes are written.
                    _sorted[hash] = (UInt32)_writer.BaseStream.Position;

                    var scrambleByte = (Byte)0;
                    // The mask keeps only bits 2 to 5. The loop redraws until at least one of bits
                    // 3 to 5 and at least one of bits 2 or 4 is set, so zero never survives. For
                    // example, 8 (bit 3 only) fails the second test and is redrawn, while 16 (bit
                    // 4) and 36 (bits 5 and 2) pass.
                    while ((scrambleByte & 0b00111000) == 0 ||
                           (scrambleByte & 0b00010100) == 0)
                    {
                        scrambleByte = (Byte)(_random.Next() & 0b_00111100);
                    }

                    // The record is the scramble byte, a UInt32 value length, the value bytes, a
                    // UInt32 key length and the key bytes. The reader reads only up to the end of
                    // the value.
                    _writer.Write(scrambleByte);
                    // A null value is stored as length 0 with no bytes after it.
                    _writer.Write((UInt32)(value?.Length ?? 0));

                    if (value != null)
                    {
                        // Value and key are cloned before Xor so that the caller's arrays are left
                        // unchanged.
                        value = (Byte[])value.Clone();
                        value.Xor(scrambleByte);
                        _writer.Write(value);
                    }

                    key = (Byte[])key.Clone();
                    key.Xor(scrambleByte);

                    _writer.Write((UInt32)(key?.Length));
                    _writer.Write(key);

                    break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileWriter)}: Add(Byte[], Byte[]) failed.");
                return false;
            }
        }

        public Boolean Add(String key, String value)
        {
            try
            {
                // A null value is passed on as null, while a null key makes GetBytes throw, so the
                // method returns false.
                var valueData = (value != null) ? Encoding.UTF8.GetBytes(value) : null;
                var keyData = Encoding.UTF8.GetBytes(key);

                return this.Add(keyData, valueData);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileWriter)}: Add(String, String) failed.");
                return false;
            }
        }
    }
}
