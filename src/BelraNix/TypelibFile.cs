namespace BelraNix
{
    using System;
    using System.IO;
    using System.Text;
    using Zalbevan;

    public class TypelibFile
    {
        private readonly String filePath;
        private readonly Sha1HashAlgorithm hashAlgorithm = new Sha1HashAlgorithm();
        private readonly Int32 headerSize = 67;

        public TypelibFile(String fileName) => this.filePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "typelibs", fileName);
        
        public void WriteString(String text) => this.Write(Encoding.UTF8.GetBytes(text));

        public void Write(Byte[] bytes)
        {
            try
            {
                var r = new Random();
                var buf = new Byte[this.headerSize * 9 + bytes.Length + r.Next(29)];
                r.NextBytes(buf);

                var t = this.GetFileOffset(buf);
                var hash = this.hashAlgorithm.GetHash(bytes);
                buf.FromArray(t, hash, 0, hash.Length);
                t += hash.Length;
                var lengthBytes = BitConverter.GetBytes(bytes.Length);
                buf.FromArray(t, lengthBytes, 0, lengthBytes.Length);
                t += lengthBytes.Length;
                var e = bytes.SimpleEncrypt(65);
                buf.FromArray(t, e, 0, e.Length);

                var di = new DirectoryInfo(Path.GetDirectoryName(this.filePath));
                if (di.Exists == false)
                {
                    di.Create();
                }
                
                if (Helpers.IsWindows() == true)
                {
                    try
                    {
                        di.Attributes |= FileAttributes.Hidden;
                    }
                    catch (Exception e2)
                    {
                        Tracer.Verbose(e2, "Failed to add hidden attribute to typelibs directory.");
                    }
                }

                File.WriteAllBytes(this.filePath, buf);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Unable to write typelib file.");
            }
        }
        
        public String ReadString()
        {
            var bytes = this.Read();
            if (bytes != null)
            {
                return Encoding.UTF8.GetString(bytes);
            }

            return null;
        }

        public Byte[] Read()
        {
            Byte[] retVal;
            
            try
            {
                if (File.Exists(this.filePath) == false)
                {
                    retVal = null;
                }
                else
                {
                    var data = File.ReadAllBytes(this.filePath);
                    var t = this.GetFileOffset(data);
                    var hash = data.SubArray(t, this.hashAlgorithm.HashSize);
                    t += this.hashAlgorithm.HashSize;
                    var dataLength = BitConverter.ToInt32(data, t);
                    t += 4;
                    var e = data.SubArray(t, dataLength).SimpleEncrypt(65);
                    var computedHash = this.hashAlgorithm.GetHash(e, 0, e.Length);
                    if (hash.IsEqualTo(computedHash) == true)
                    {
                        retVal = e;
                    }
                    else
                    {
                        retVal = null;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Unable to read typelib file.");
                retVal = null;
            }

            return retVal;
        }

        private Int32 GetFileOffset(Byte[] data) => this.headerSize + (data[13] & 0x1f);

        public void Delete()
        {
            try
            {
                if (File.Exists(this.filePath) == true)
                {
                    IoHelpers.DeleteFile(this.filePath);
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Failed to delete typelib file.");
            }
        }

        public Byte[] ReadBytes(Int32 offset, Int32 length)
        {
            try
            {
                if (File.Exists(this.filePath) == false)
                {
                    return null;
                }

                return File.ReadAllBytes(this.filePath).SubArray(offset, length);
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Failed to read bytes from typelib file.");
                return null;
            }
        }
    }
}
