/*
 * Opens a dictionary file once FastDictionaryFile.Test accepts it and loads its whole
 * hash-to-offset table into memory. Lookups then seek straight to a record. Open must succeed
 * first: until then IsOpen is false and every TryGet call returns false with a null value. All
 * lookups share one stream and one BinaryReader. Close, also run by Dispose and at the start of
 * Open, releases them and empties the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalbevan
{
    public sealed class FastDictionaryFileReader : IDisposable
    {
        /// <summary>
        /// Maps each key hash to the file offset of its record. Open fills it once and Close
        /// empties it.
        /// </summary>
        private readonly Dictionary<UInt64, UInt32> _offsetDictionary = new Dictionary<UInt64, UInt32>();

        private FileStream _dictionaryFileStream;
        private BinaryReader _dictionaryBinaryReader;

        public Boolean IsOpen { get; private set; }
        public UInt32 Count { get; private set; }

        public FastDictionaryFileReader() { }

        public void Dispose()
        {
            this.Close();
        }

        public Boolean Open(String dictionaryFilePath)
        {
            UInt32 offset;
            UInt32 tableOffset;
            UInt64 hash;

            try
            {
                Tracer.Verbose($"FastDictionaryFileReader::OpenDictionary() - dictionaryFilePath: {dictionaryFilePath}");

                // Closing first lets the reader be reopened on another file without keeping the
                // old handle or old table entries.
                this.Close();

                if (!File.Exists(dictionaryFilePath))
                {
                    Tracer.Verbose("FastDictionaryFileReader::Open() - dictionaryFilePath not exists");
                    return false;
                }

                // Test opens its own exclusive stream, so it must run and release its handle
                // before this class opens the file with FileShare.None.
                if (!FastDictionaryFile.Test(dictionaryFilePath))
                {
                    Tracer.Error("FastDictionaryFileReader::Open() - not a valid dictionary file");
                    return false;
                }

                Tracer.Verbose("FastDictionaryFileReader::Open() - opening dictionary file");

                this._dictionaryFileStream = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
                // leaveOpen is true, so Close has to dispose the stream separately.
                this._dictionaryBinaryReader = new BinaryReader(this._dictionaryFileStream, Encoding.UTF8, true);

                this._dictionaryFileStream.Seek(39, SeekOrigin.Begin);

                this.Count = this._dictionaryBinaryReader.ReadUInt32();
                // An empty dictionary counts as a failure to open, and the handles just taken are
                // released.
                if (this.Count == 0)
                {
                    Tracer.Verbose("FastDictionaryFileReader::Open() - dictionary is empty");
                    this.Close();
                    return false;
                }

                // The UInt32 at 55, after the signature and version, gives the table's start. Each
                // table entry is 12 bytes, a UInt64 hash then a UInt32 offset, so a count of 3 reads
                // 36 bytes.
                this._dictionaryFileStream.Seek(55, SeekOrigin.Begin);
                tableOffset = this._dictionaryBinaryReader.ReadUInt32();
                this._dictionaryFileStream.Seek(tableOffset, SeekOrigin.Begin);

                this._offsetDictionary.Clear();

                for (var i = 0; i < this.Count; i++)
                {
                    hash = this._dictionaryBinaryReader.ReadUInt64();
                    offset = this._dictionaryBinaryReader.ReadUInt32();
                    // Indexer assignment means a repeated hash keeps the last offset instead of
                    // throwing.
                    this._offsetDictionary[hash] = offset;
                }

                this.IsOpen = true;

                Tracer.Verbose($"FastDictionaryFileReader::Open() - Success");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader::Open()");
                return false;
            }
        }

        public Boolean Close()
        {
            try
            {
                Tracer.Verbose("FastDictionaryFileReader::Close()");

                this._dictionaryBinaryReader?.Close();

                this._dictionaryBinaryReader?.Dispose();
                this._dictionaryBinaryReader = null;

                this._dictionaryFileStream?.Close();

                this._dictionaryFileStream?.Dispose();
                this._dictionaryFileStream = null;

                this._offsetDictionary.Clear();
                this.Count = 0;
                this.IsOpen = false;

                Tracer.Verbose("FastDictionaryFileReader::Close() - done");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader::CloseDictionary()");
                return false;
            }
        }

        /// <summary>
        /// Only the key's hash is compared, so any key whose hash matches a stored one gets that
        /// record's value. Exceptions are logged and reported as false with a null value.
        /// </summary>
        public Boolean TryGetValue(Byte[] key, out Byte[] value)
        {
            UInt64 hash;
            Boolean ok;

            try
            {
                if (this.IsOpen)
                {
                    hash = key.GetKnuthHash();
                    ok = this.ReadValue(hash, out value);
                    return ok;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader::GetValue()");
            }

            value = null;
            return false;
        }

        public Boolean TryGetValue(String key, out Byte[] value)
        {
            UInt64 hash;
            Boolean ok;

            try
            {
                if (this.IsOpen)
                {
                    hash = key.GetKnuthHash();
                    ok = this.ReadValue(hash, out value);
                    return ok;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader::GetValue()");
            }

            value = null;
            return false;
        }

        public Boolean TryGetString(String key, out String value)
        {
            Byte[] valueBytes;

            try
            {
                if (this.TryGetValue(key, out valueBytes))
                {
                    // A record stored with length 0 decodes to an empty string and still returns
                    // true.
                    value = Encoding.UTF8.GetString(valueBytes);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader::GetValue()");
            }

            value = null;
            return false;
        }

        private Boolean ReadValue(UInt64 hash, out Byte[] valueBytes)
        {
            UInt32 offset;
            Byte xor;
            Int32 valueLength;

            // The lock keeps each seek together with the reads that follow it, because another
            // thread's seek would move the shared stream position in between.
            lock (this._dictionaryBinaryReader)
            {
                if (!this._offsetDictionary.TryGetValue(hash, out offset))
                {
                    valueBytes = null;
                    return false;
                }

                this._dictionaryFileStream.Seek(offset, SeekOrigin.Begin);

                xor = this._dictionaryBinaryReader.ReadByte();
                // A record is one scrambling byte, a UInt32 length, then the value bytes. A length
                // above Int32.MaxValue turns negative here, so ReadBytes throws and the calling
                // TryGetValue catches it.
                valueLength = (Int32)this._dictionaryBinaryReader.ReadUInt32();

                // A zero length, which the writer stores for a null value, comes back as an empty
                // array, not null.
                if (valueLength == 0)
                {
                    valueBytes = Array.Empty<Byte>();
                }
                else
                {
                    valueBytes = this._dictionaryBinaryReader.ReadBytes(valueLength);
                    // Applies the record's own byte again to restore the value the writer
                    // scrambled with it.
                    valueBytes.Xor(xor);
                }

                return true;
            }
        }
    }
}
