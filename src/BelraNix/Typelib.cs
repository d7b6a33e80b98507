namespace BelraNix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class TypelibDictionary
    {
        private readonly string _fileName;

        private readonly DictionaryNoCase<byte[]> _keyValueList = new DictionaryNoCase<byte[]>();

        private readonly string _passPhrase = "Juh431Jdo";

        public TypelibDictionary(string fileName)
        {
            this._fileName = fileName;
        }

        public int Count => this._keyValueList.Count;

        public void Clear()
        {
            this._keyValueList.Clear();

            try
            {
                if (File.Exists(this._fileName))
                {
                    IoHelpers.DeleteFile(this._fileName);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "TypelibDictionary.Clear|Error deleting file " + this._fileName);
            }
        }

        public IEnumerable<string> EnumerateKeys()
        {
            return this._keyValueList.Keys;
        }

        public byte[] GetValue(string key)
        {
            if (!this._keyValueList.ContainsKey(key))
            {
                return null;
            }

            return this._keyValueList[key];
        }

        public void SetValue(string key, byte[] value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            this._keyValueList[key] = value;
        }

        public void RemoveValue(string key)
        {
            this._keyValueList.Remove(key);
        }

        public int Read()
        {
            int items;
            try
            {
                this._keyValueList.Clear();
                byte[] typelibFileBytes = new TypelibFile(this._fileName).Read();
                if (typelibFileBytes == null)
                {
                    return 0;
                }

                using var memoryStream = new MemoryStream(typelibFileBytes);
                using var binaryReader = new BinaryReader(memoryStream);
                while (binaryReader.PeekChar() >= 0)
                {
                    var keyLength = binaryReader.ReadUInt16();
                    var keyBytes = binaryReader.ReadBytes(keyLength);
                    var valueLength = binaryReader.ReadUInt16();
                    var valueBytes = binaryReader.ReadBytes(valueLength);
                    var key = AesString.Decrypt(Encoding.UTF8.GetString(keyBytes), this._passPhrase);
                    this.SetValue(key, valueBytes);
                }

                items = this._keyValueList.Count;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "TypelibDictionary.Read|Exception reading " + this._fileName + " " + ex.Message);
                return -1;
            }

            return items;
        }

        public bool Write()
        {
            bool succeeded;
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var binaryWriter = new BinaryWriter(memoryStream))
                    {
                        foreach (var kvp in this._keyValueList)
                        {
                            var keyText = AesString.Encrypt(kvp.Key, this._passPhrase);
                            var keyBytes = Encoding.UTF8.GetBytes(keyText);
                            binaryWriter.Write((ushort)keyBytes.Length);
                            binaryWriter.Write(keyBytes);
                            binaryWriter.Write((ushort)kvp.Value.Length);
                            binaryWriter.Write(kvp.Value);
                        }
                        new TypelibFile(this._fileName).Write(memoryStream.ToArray());
                    }

                    succeeded = true;
                }
            }
            catch (Exception x)
            {
                Tracer.Warning(x, "TypelibDictionary.Write|Exception writing " + this._fileName);
                succeeded = false;
            }

            return succeeded;
        }
    }

    public class TypelibFile
    {
        private readonly Sha1HashAlgorithm _hashAlgorithm = new Sha1HashAlgorithm();

        private readonly string _filePath;

        private readonly int _fileOffsetMinimum = 75;

        public TypelibFile(string fileName)
        {
            this._filePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Settings", fileName);
        }

        public void WriteString(string text)
        {
            this.Write(Encoding.UTF8.GetBytes(text));
        }

        public void Write(byte[] bytes)
        {
            try
            {
                var random = new Random();
                var lockFileBytes = new byte[this._fileOffsetMinimum * 10 + bytes.Length + random.Next(42)];
                random.NextBytes(lockFileBytes);
                int head = this.GetFileOffset(lockFileBytes);
                var hash = this._hashAlgorithm.GetHash(bytes);
                ByteArrayExtensions.FromArray(lockFileBytes, head, hash, 0, hash.Length);
                head += hash.Length;
                var lengthBytes = BitConverter.GetBytes(bytes.Length);
                ByteArrayExtensions.FromArray(lockFileBytes, head, lengthBytes, 0, lengthBytes.Length);
                head += lengthBytes.Length;
                var encryptedBytes = bytes.SimpleEncrypt(0x49);
                ByteArrayExtensions.FromArray(lockFileBytes, head, encryptedBytes, 0, encryptedBytes.Length);
                var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(this._filePath));
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                if (Helpers.IsWindows())
                {
                    try
                    {
                        directoryInfo.Attributes = directoryInfo.Attributes | (FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Verbose(ex, "TypelibFile.Write|DirectoryInfo.Attributes");
                    }
                }

                File.WriteAllBytes(this._filePath, lockFileBytes);
            }
            catch (Exception ex2)
            {
                Tracer.Warning(ex2, "TypelibFile.Write|Exception writing");
            }
        }

        public string ReadString()
        {
            var bytes = this.Read();
            if (bytes != null)
            {
                return Encoding.UTF8.GetString(bytes);
            }

            return null;
        }

        public byte[] Read()
        {
            byte[] data;
            try
            {
                if (!File.Exists(this._filePath))
                {
                    data = null;
                }
                else
                {
                    var bytes = File.ReadAllBytes(this._filePath);
                    var head = this.GetFileOffset(bytes);
                    var hash = ByteArrayExtensions.SubArray(bytes, head, this._hashAlgorithm.HashSize);
                    head += this._hashAlgorithm.HashSize;
                    var length = BitConverter.ToInt32(bytes, head);
                    head += 4;
                    var decryptedBytes = ByteArrayExtensions.SubArray(bytes, head, length).SimpleEncrypt(0x49);
                    var computedHash = this._hashAlgorithm.GetHash(decryptedBytes, 0, decryptedBytes.Length);
                    if (ByteArrayExtensions.IsEqualTo(hash, computedHash))
                    {
                        data = decryptedBytes;
                    }
                    else
                    {
                        data = null;
                    }
                }
            }
            catch (Exception x)
            {
                Tracer.Warning(x, "TypelibFile.Read|Exception reading");
                data = null;
            }

            return data;
        }

        private int GetFileOffset(byte[] bytes)
        {
            return this._fileOffsetMinimum + (bytes[14] & 0xF);
        }

        public void Delete()
        {
            try
            {
                if (File.Exists(this._filePath))
                {
                    IoHelpers.DeleteFile(this._filePath);
                }
            }
            catch (Exception x)
            {
                Tracer.Warning(x, "TypelibFile.Delete|Exception deleting");
            }
        }

        public byte[] ReadBytes(int offset, int length)
        {
            try
            {
                if (!File.Exists(this._filePath))
                {
                    return null;
                }

                return ByteArrayExtensions.SubArray(File.ReadAllBytes(this._filePath), offset, length);
            }
            catch (Exception x)
            {
                Tracer.Warning(x, "TypelibFile.ReadBytes|Exception reading");
                return null;
            }
        }
    }
}
