namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;

    public sealed partial class FastDictionaryFileWriter
    {
        /// <summary>
        /// Starts a new dictionary file at the path (its folder is created, an old file replaced):
        /// the header block ending in the signature bytes, then room for the entry count and the
        /// index offset that Close fills in. Entries are added after that.
        /// </summary>
        public Boolean Create(String dictionaryFilePath)
        {
            try
            {
                Tracer.Verbose($"{nameof(FastDictionaryFileWriter)}: Creating '{dictionaryFilePath}'.");

                this.Dispose();
                _sorted.Clear();

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dictionaryFilePath)));

                _dictionaryFilePath = dictionaryFilePath;
                _stream = new FileStream(dictionaryFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                _writer = new BinaryWriter(_stream, Encoding.UTF8, true);

                var header = new Byte[Knuth.HardDriveBlockSize];
                header[Knuth.HardDriveBlockSize - 2] = FastDictionaryFile.Signature2;
                header[Knuth.HardDriveBlockSize - 1] = FastDictionaryFile.Signature1;
                _writer.Write(header);

                // Entry count and index offset.
                _writer.Write((UInt32)0);
                _writer.Write((UInt32)0);

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(FastDictionaryFileWriter)}: Create failed.");
                this.Dispose();
                return false;
            }
        }
    }
}
