namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection.Metadata;
    using System.Reflection.PortableExecutable;

    /// <summary>
    /// Service class to read "Embedded" resources which are part of an assembly file.
    /// However this is based on finding the resources in the "file" itself,
    /// and does not use the new .Net standard 2.0 reflection API.
    /// This allows to not keep the assembly loaded after reading the resource.
    /// </summary>
    public sealed class EmbeddedResourceReader : IDisposable
    {
        /// <summary>
        /// Maps each manifest resource name to its handle. Keys compare case-sensitively here, and
        /// only TryFindResourceFilePath matches without regard to case.
        /// </summary>
        private readonly Dictionary<String, ManifestResourceHandle> _resources =
            new Dictionary<String, ManifestResourceHandle>();

        private FileStream _fileStream;
        private PEReader   _peReader;
        private MetadataReader  _metadataReader;

        /// <inheritdoc/>
        public void Dispose()
        {
            // Releases the file handle so the library file is not held open once reading is done.
            // The metadata reader reads from the PE reader's memory, so it is dropped along with
            // it.
            _fileStream?.Dispose();
            _fileStream = null;
            _peReader?.Dispose();
            _peReader = null;
            _metadataReader = null;
        }

        /// <summary>
        /// Opens and initializes the embedded resource reader on a given file.
        /// </summary>
        /// <param name="filePath">File to be examined.</param>
        /// <returns>False if could not open the file or it didn't have the right data.</returns>
        public Boolean Open(String filePath)
        {
            try
            {
                // Cleared first so names from an earlier file never survive a new open.
                this._resources.Clear();
                this._fileStream = File.OpenRead(filePath);
                this._peReader = new PEReader(this._fileStream);
                this._metadataReader = this._peReader.GetMetadataReader();

                foreach (var resourceHandle in this._metadataReader.ManifestResources)
                {
                    var manifestResource = this._metadataReader.GetManifestResource(resourceHandle);
                    var resourceName = this._metadataReader.GetString(manifestResource.Name);
                    // Indexer assignment, so if two resources share a name the later handle wins
                    // instead of throwing.
                    this._resources[resourceName] = resourceHandle;
                }
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Open");
            }
            // On failure the caller sees no resources at all, even if some were added before the
            // exception.
            this._resources.Clear();
            return false;
        }

        /// <summary>
        /// Try to find a resource that <em>ends</em> with the given string.
        /// </summary>
        /// <param name="resourceFileName"></param>
        /// <param name="resourceFilePath"></param>
        /// <returns></returns>
        public Boolean TryFindResourceFilePath(String resourceFileName, out String resourceFilePath)
        {
            // A leading dot anchors the match on a name part, so "icon.png" finds
            // "App.Images.icon.png" but not "App.Images.appicon.png".
            if (resourceFileName[0] != '.' )
            {
                resourceFileName = '.' + resourceFileName;
            }
            // Returns the first match the dictionary yields; if several resources end the same
            // way, this loop does not decide which one that is.
            foreach (var resource in this._resources.Keys)
            {
                if (resource.EndsWithNoCase(resourceFileName))
                {
                    resourceFilePath = resource;
                    return true;
                }
            }
            resourceFilePath = null;
            return false;
        }

        /// <summary>
        /// Try to read binary blob; blob is expected to be a byte array prefixed by its length in 32 bits.
        /// </summary>
        /// <param name="resourceName">Resource to read.</param>
        /// <param name="resourceBytes">Array copy.</param>
        /// <returns>True if the resource was found and read. return false on error.</returns>
        public Boolean TryReadBinaryResource(String resourceName, out Byte[] resourceBytes)
        {
            try
            {
                if (this.TryGetBlobReader(resourceName, out var blobReader))
                {
                    // Read the length of the blob
                    var count = (Int32)blobReader.ReadUInt32();
                    // The length prefix is read unsigned and then cast, so zero, or a value above
                    // Int32.MaxValue that turns negative, gives no bytes and a false result. A
                    // length beyond the remaining data throws and is caught below.
                    resourceBytes = count > 0 ? blobReader.ReadBytes(count) : null;
                    return resourceBytes != null;
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "TryReadBinaryResource");
            }
            resourceBytes = null;
            return false;
        }

        /// <summary>
        /// Saves the resource as a file, no post-handling such as decompressing is done.
        /// </summary>
        /// <param name="resourceName">Resource name to save</param>
        /// <param name="filePath">File to save to.</param>
        /// <returns>True if it was saved.</returns>
        public Boolean SaveResource(String resourceName, String filePath)
        {
            try
            {
                if (!this.TryGetBlobReader(resourceName, out var blobReader))
                {
                    return false;
                }
                // The resource is copied in 28 KiB chunks of 28,672 bytes, so it is never held in
                // memory whole; a 60,000-byte resource takes writes of 28,672, 28,672 and 2,656
                // bytes.
                const Int32 bufferSize = 28 * 1024;
                var chunkBuffer = new Byte[bufferSize];
                using var fileStream =  File.Create(filePath, chunkBuffer.Length);
                // Read the length of the blob
                var totalSize = (Int32)blobReader.ReadUInt32();
                // A zero length leaves an empty file and still returns true.
                while (totalSize > 0)
                {
                    var readSize = Math.Min(totalSize, chunkBuffer.Length);
                    blobReader.ReadBytes(readSize, chunkBuffer, 0);
                    fileStream.Write(chunkBuffer, 0, readSize);
                    totalSize -= readSize;
                }
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "SaveResource");
            }
            return false;
        }

        private Boolean TryGetBlobReader(String resourceName, out BlobReader blobReader)
        {
            if (this._resources.TryGetValue(resourceName, out var resourceHandle))
            {
                var manifestResource = this._metadataReader.GetManifestResource(resourceHandle);

                // Resource data starts at the Resources directory of the CLI header, and each
                // manifest resource Offset counts from that start, not from the start of the file.
                var block = this._peReader.GetSectionData(
                    this._peReader.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress);
                // The reader runs from the resource's offset to the end of the section, and the
                // 4-byte length prefix read by callers decides how much of it belongs to this
                // resource.
                blobReader = block.GetReader((Int32)manifestResource.Offset, block.Length - (Int32)manifestResource.Offset);
                return true;
            }

            blobReader = default(BlobReader);
            return false;
        }
    }
}
