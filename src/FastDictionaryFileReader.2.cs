/*
 * Gives read-only lookup into a dictionary file. Open validates the file through
 * FastDictionaryFile.Test, reopens it exclusively, and reads the entry count and index offset
 * stored just after the block boundary. It then loads the whole index of hash and file-offset
 * pairs into memory. A lookup hashes the key, finds the offset in that map, seeks the shared
 * stream and reads one record, unscrambling it with the record's own scramble byte. Close releases
 * the stream and clears all state, and every Open calls it first, so one instance can be reopened
 * on another file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Zalbevan
{
    public sealed class FastDictionaryFileReader : IDisposable
    {
        /// <summary>
        /// Maps each key hash to the absolute file offset of that key's record. Open fills it and
        /// Close empties it.
        /// </summary>
        private readonly Dictionary<UInt64, UInt32> _dictionary = new Dictionary<UInt64, UInt32>();

        private FileStream _stream;
        private BinaryReader _reader;

        private Boolean _isOpen;
        private UInt32 _count;

        public Boolean IsOpen
        {
            get => _isOpen;
            private set => _isOpen = value;
        }

        public UInt32 Count
        {
            get => _count;
            private set => _count = value;
        }

        public FastDictionaryFileReader()
        {
            // Nothing to do
        }

        public void Dispose() => this.Close();

        public Boolean Open(String dictionaryFilePath)
        {
            try
            {
                Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Opening '{dictionaryFilePath}'.");

                // The loop body runs once and always ends in a return or a break, so it acts as a
                // single pass.
                while (true)
                {
                    this.Close();

                    if (!File.Exists(dictionaryFilePath))
                    {
                        Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: File does not exist.");
                        return false;
                    }

                    // Test opens the file with FileShare.None but closes it before the stream
                    // below is opened, so the two never hold the file at the same time.
                    if (!FastDictionaryFile.Test(dictionaryFilePath))
                    {
                        Tracer.Error($"{nameof(FastDictionaryFileReader)}: Validation failed.");
                        return false;
                    }

                    Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Validation succeeded.");

                    _stream = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
                    // leaveOpen is true, so Close has to close the reader and the stream
                    // separately.
                    _reader = new BinaryReader(_stream, Encoding.UTF8, true);

                    _stream.Seek(Knuth.HardDriveBlockSize, SeekOrigin.Begin);

                    // After the block boundary come a UInt32 entry count and then the UInt32
                    // offset of the index.
                    this.Count = _reader.ReadUInt32();
                    // An empty dictionary counts as a failed open: state is cleared and IsOpen
                    // stays false.
                    if (this.Count == 0)
                    {
                        Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Dictionary is empty.");
                        this.Close();
                        return false;
                    }

                    var indexOffset = _reader.ReadUInt32();
                    _stream.Seek(indexOffset, SeekOrigin.Begin);

                    _dictionary.Clear();

                    // Each index entry is 12 bytes, a UInt64 hash followed by a UInt32 offset.
                    // With a Count of 3, the loop reads 36 bytes starting at indexOffset. If a
                    // hash repeats, the later offset replaces the earlier one.
                    for (var index = 0; index < this.Count; index++)
                    {
                        var hash = _reader.ReadUInt64();
                        var entryOffset = _reader.ReadUInt32();

                        _dictionary[hash] = entryOffset;
                    }

                    // IsOpen is set only after the whole index has loaded, so lookups never run
                    // against a partly filled map.
                    this.IsOpen = true;
                    Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Entries read.");

                    break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileReader)}: Open failed.");
                return false;
            }
        }

        /// <summary>
        /// Works even when nothing is open, because every release is null-conditional. Dispose also
        /// routes here.
        /// </summary>
        public Boolean Close()
        {
            try
            {
                Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Closing.");

                _reader?.Close();
                _reader?.Dispose();
                _reader = null;

                _stream?.Close();
                _stream?.Dispose();
                _stream = null;

                this.Count = 0;
                this.IsOpen = false;

                _dictionary.Clear();

                Tracer.Verbose($"{nameof(FastDictionaryFileReader)}: Closed.");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileReader)}: Close failed.");
                return false;
            }
        }

        /// <summary>
        /// Returns false with a null value when the reader is not open, when the key's hash is not
        /// in the index, or when reading fails. Keys are matched only by hash, because the key
        /// bytes stored in each record are never read back or compared.
        /// </summary>
        public Boolean TryGetValue(Byte[] key, out Byte[] value)
        {
            try
            {
                if (this.IsOpen)
                {
                    return this.ReadValue(key.GetKnuthHash(), out value);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileReader)}: TryGetValue(Byte[], out Byte[]) failed.");
            }

            value = null;
            return false;
        }

        public Boolean TryGetValue(String key, out Byte[] value)
        {
            try
            {
                if (this.IsOpen)
                {
                    return this.ReadValue(key.GetKnuthHash(), out value);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileReader)}: TryGetValue(String, out Byte[]) failed.");
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Decodes the raw value as UTF-8, so a zero-length value becomes an empty string.
        /// </summary>
        public Boolean TryGetString(String key, out String value)
        {
            try
            {
                if (this.TryGetValue(key, out var data))
                {
                    value = Encoding.UTF8.GetString(data);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileReader)}: TryGetString failed.");
            }

            value = null;
            return false;
        }

        /// <summary>
        /// At the record's offset the layout is one scramble byte, a UInt32 value length, and then
        /// that many value bytes. Anything after those bytes is ignored.
        /// </summary>
        private Boolean ReadValue(UInt64 hash, out Byte[] value)
        {
            var lockTaken = false;
            try
            {
                // Seek and read share one stream position, so the lock on _reader keeps concurrent
                // lookups from interleaving them.
                Monitor.Enter(_reader, ref lockTaken);

                if (_dictionary.TryGetValue(hash, out var position))
                {
                    _stream.Seek(position, SeekOrigin.Begin);

                    var scrambleByte = _reader.ReadByte();
                    var length = _reader.ReadUInt32();

                    // A value written as null was stored with length 0, so it comes back here as
                    // an empty array, not as null.
                    if (length == 0)
                    {
                        value = Array.Empty<Byte>();
                    }
                    else
                    {
                        value = _reader.ReadBytes((Int32)length);
                        // Applies Xor with the record's scramble byte, the same call the writer
                        // used when it stored the value.
                        value.Xor(scrambleByte);
                    }

                    return true;
                }

                value = null;
                return false;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_reader);
                }
            }
        }
    }
}
