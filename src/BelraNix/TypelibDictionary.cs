namespace BelraNix
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Zalbevan;

    public class TypelibDictionary
    {
        private readonly string fileName;
        private readonly DictionaryNoCase<Byte[]> values = new DictionaryNoCase<Byte[]>();
        private readonly String keyPassword = "!(kL%2365!hdsr#-r";

        public TypelibDictionary(String fileName) => this.fileName = fileName;

        public Int32 Count => this.values.Count;
        
        public void Clear()
        {
            this.values.Clear();

            try
            {
                new TypelibFile(this.fileName).Delete();
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Failed to clear dictionary file " + this.fileName + ".");
            }
        }
        
        public IEnumerable<String> EnumerateKeys() => this.values.Keys;
        
        public Byte[] GetValue(String key)
        {
            if (this.values.ContainsKey(key) == false)
            {
                return null;
            }
            return this.values[key];
        }
        
        public void SetValue(String key, Byte[] value)
        {
            if (String.IsNullOrEmpty(key) == false)
            {
                this.values[key] = value;
            }
        }
        
        public void RemoveValue(String key) => this.values.Remove(key);
        
        public Int32 Read()
        {
            Int32 retVal;
            
            try
            {
                this.values.Clear();
                
                var data = new TypelibFile(this.fileName).Read();
                if (data != null)
                {
                    using (var mst = new MemoryStream(data, false))
                    {
                        using (var rdr = new BinaryReader(mst))
                        {
                            while (rdr.PeekChar() >= 0)
                            {
                                var keyLen = rdr.ReadUInt16();
                                var keyData = rdr.ReadBytes(keyLen);
                                var valLen = rdr.ReadUInt16();
                                var valData = rdr.ReadBytes(valLen);
                                var key = AesString.Decrypt(Encoding.UTF8.GetString(keyData), this.keyPassword);
                                this.SetValue(key, valData);
                            }
                        }
                    }
                }
                
                retVal = this.values.Count;
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Unable to read typelib dictionary from " + this.fileName + ".");
                retVal = -1;
            }

            return retVal;
        }
        
        public Boolean Write()
        {
            Boolean retVal;
            
            try
            {
                using (var mst = new MemoryStream())
                {
                    using (var wrtr = new BinaryWriter(mst))
                    {
                        foreach (var kv in this.values)
                        {
                            var keyEnc = AesString.Encrypt(kv.Key, this.keyPassword);
                            var keyData = Encoding.UTF8.GetBytes(keyEnc);
                            wrtr.Write((UInt16)keyData.Length);
                            wrtr.Write(keyData);
                            wrtr.Write((UInt16)kv.Value.Length);
                            wrtr.Write(kv.Value);
                        }

                        new TypelibFile(this.fileName).Write(mst.ToArray());
                        retVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Unable to write typelib dictionary to " + this.fileName + ".");
                retVal = false;
            }

            return retVal;
        }
    }
}
