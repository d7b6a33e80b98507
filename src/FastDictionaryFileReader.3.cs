/*
 * Opens a file built by FastDictionaryFileWriter and answers lookups by key from it. Open checks
 * the file with FastDictionaryFile.Test, then loads the table of key hashes and record offsets
 * into memory and keeps the stream open. TryGetValue and TryGetString hash the key, and ReadValue
 * seeks to the stored record to read and unmask the value. Close releases the stream and reader
 * and clears the table, and Open calls it first so the same instance can be reopened. Lookups
 * return false whenever the reader is not open.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;

    //#############################################################################################################################
    public sealed class FastDictionaryFileReader : IDisposable
    {
        /// <summary>
        /// Held open, with no sharing, from a successful Open until Close.
        /// </summary>
        private FileStream                   fileStream;
        private BinaryReader                 binaryReader;
        private Boolean                      isOpen;
        private UInt32                       count;
        /// <summary>
        /// Maps each 64-bit key hash to the byte offset of its record; a later table entry with the
        /// same hash replaces an earlier one.
        /// </summary>
        private readonly Dictionary<UInt64, UInt32> addressDictionary = new Dictionary<UInt64, UInt32>();

        //#########################################################################################################################
        public Boolean IsOpen
        {
            get { return this.isOpen;  }
            private set { this.isOpen = value;   }
        }

        //#########################################################################################################################
        public UInt32 Count
        {
            get { return this.count;   }
            private set { this.count = value; }
        }

        //#########################################################################################################################
        public FastDictionaryFileReader()
        {
        }

        //#########################################################################################################################
        public void Dispose()
        {
            // Dispose only delegates to Close, so it logs and swallows the same errors.
            this.Close();
        }

        //#########################################################################################################################
        public Boolean Open(String dictionaryFilePath)
        {
            try
            {
                Tracer.Verbose(String.Concat("FastDictionaryFileReader: Opening the dictionary \"", dictionaryFilePath, "\""));

                while (true)
                {
                    this.Close();

                    if (!File.Exists(dictionaryFilePath))
                    {
                        Tracer.Verbose("FastDictionaryFileReader: The file does not exist");
                        return false;
                    }

                    // Test opens and disposes its own stream before the one below is created; both
                    // use FileShare.None, so they cannot be open at the same time.
                    if (!FastDictionaryFile.Test(dictionaryFilePath))
                    {
                        Tracer.Error("FastDictionaryFileReader: The file is invalid");
                        return false;
                    }

                    Tracer.Verbose("FastDictionaryFileReader: Loading the addresses");
                    this.fileStream = new FileStream(dictionaryFilePath, FileMode.Open, FileAccess.Read, FileShare.None);

                    while (true)
                    {
                        // leaveOpen is true, so disposing the reader in Close does not close
                        // fileStream, which Close disposes separately.
                        this.binaryReader = new BinaryReader(this.fileStream, Encoding.UTF8, true);
                        this.fileStream.Seek(0x1A, SeekOrigin.Begin);

                        this.Count = this.binaryReader.ReadUInt32();
                        // A file with no entries counts as a failed open: Close resets the state
                        // and false is returned.
                        if (this.Count == 0)
                        {
                            Tracer.Verbose("FastDictionaryFileReader: The dictionary is empty");
                            this.Close();
                            return false;
                        }

                        // The table offset is stored at 0x2B, after the signature and version, as
                        // four bytes.
                        this.fileStream.Seek(0x2B, SeekOrigin.Begin);
                        var fileOffset = (UInt32)this.binaryReader.ReadUInt32();
                        // The table holds Count pairs of an 8-byte hash and a 4-byte offset, so
                        // two entries take 24 bytes starting at fileOffset.
                        this.fileStream.Seek(fileOffset, SeekOrigin.Begin);

                        this.addressDictionary.Clear();

                        for (var i = 0; i < this.Count; ++i)
                        {
                            var keyHash = this.binaryReader.ReadUInt64();
                            var offset = this.binaryReader.ReadUInt32();
                            this.addressDictionary[keyHash] = offset;
                        }

                        // IsOpen is set only after the whole table has loaded; an exception during
                        // loading leaves it false, while the stream stays assigned until the next
                        // Close or Open.
                        this.IsOpen = true;

                        Tracer.Verbose("FastDictionaryFileReader: Dictionary is open");
                        break;
                    }

                    break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader: Unable to open the file due to error");
                return false;
            }
        }

        //#########################################################################################################################
        public Boolean Close()
        {
            try
            {
                Tracer.Verbose("FastDictionaryFileReader: Closing the dictionary");

                while (true)
                {
                    // The reader is released first, then the stream it wraps. Each field is set to
                    // null so Close can run again, as Open and Dispose both call it.
                    if (this.binaryReader != null
                    )
                    {
                        this.binaryReader.Close();
                        this.binaryReader.Dispose();
                        this.binaryReader = null;
                    }
                    if (this.fileStream != null
                    )
                    {
                        this.fileStream.Close();
                        this.fileStream.Dispose();
                        this.fileStream = null;
                    }

                    this.addressDictionary.Clear();

                    this.Count = 0;
                    this.IsOpen = false;

                    Tracer.Verbose("FastDictionaryFileReader: Dictionary is closed");

                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader: Unable to close the file due to error");
                return false;
            }
        }

        //#########################################################################################################################
        public Boolean TryGetValue(Byte[] key, out Byte[] value)
        {
            try
            {
                while (true)
                {
                    // When the reader is closed the loop breaks, and value is set to null below.
                    if (this.IsOpen)
                    {
                        // Only the 64-bit hash of the key is looked up. ReadValue never reads the
                        // key bytes stored in the record, so it does not compare them with the
                        // key.
                        var hash = key.GetKnuthHash();
                        return this.ReadValue(hash, out value);
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader: Unable to check the entry due to error");
            }

            value = null;
            return false;
        }

        //#########################################################################################################################
        public Boolean TryGetValue(String key, out Byte[] value)
        {
            try
            {
                while (true)
                {
                    if (this.IsOpen)
                    {
                        var hash = key.GetKnuthHash();
                        return this.ReadValue(hash, out value);
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader: Unable to check the entry due to error");
            }

            value = null;
            return false;
        }

        //#########################################################################################################################
        public Boolean TryGetString(String key, out String value)
        {
            try
            {
                Byte[] data;

                while (true)
                {
                    if (this.TryGetValue(key, out data)
                    )
                    {
                        // A record stored with length zero decodes to an empty string, not null.
                        value = Encoding.UTF8.GetString(data);
                        return true;
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "FastDictionaryFileReader: Unable to retrieve the string entry due to error");
            }

            value = null;
            return false;
        }

        //#########################################################################################################################
        private Boolean ReadValue(UInt64 keyHash, out Byte[] valueData)
        {
            // The lock object is copied to a local so Monitor.Exit in finally uses the same
            // instance even if binaryReader is replaced meanwhile. monitorLockTaken keeps Exit
            // from running when Enter did not take the lock.
            var monitorLockTaken = false;
            var localBinaryReader = this.binaryReader;

            try
            {
                Monitor.Enter(localBinaryReader, ref monitorLockTaken);

                while (true)
                {
                    if (this.addressDictionary.TryGetValue(keyHash, out var offset))
                    {
                        // Record layout from the writer: one XOR code byte, a UInt32 value length,
                        // the value bytes, then the key length and key bytes, which are not read
                        // here.
                        this.fileStream.Seek(offset, SeekOrigin.Begin);

                        var xorCode = this.binaryReader.ReadByte();
                        var valueSize = this.binaryReader.ReadUInt32();
                        // Zero length gives an empty array, so a null value passed to the writer
                        // comes back as an empty array rather than null.
                        if (valueSize == 0)
                        {
                            valueData = Array.Empty<Byte>();
                        }
                        else
                        {
                            valueData = this.binaryReader.ReadBytes((Int32)valueSize);
                            // Applies again the same Xor with the stored code that Add applied
                            // before writing.
                            valueData.Xor(xorCode);
                        }

                        return true;
                    }

                    break;
                }

                valueData = null;
                return false;
            }
            finally
            {
                if (monitorLockTaken)
                {
                    Monitor.Exit(localBinaryReader);
                }
            }
        }
    }
}
