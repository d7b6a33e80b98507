/*
 * Opens a compiled library as a portable executable, indexes its manifest resources by full name,
 * and then finds resources by name suffix and reads them into a byte array or out to a file. Open
 * must succeed before any lookup or read, because the name map, the PE reader and the metadata
 * reader it fills are shared by every other member. Each read gets its bytes through
 * TryGetBlobReader, whose reader starts at the resource's length prefix.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection.Metadata;
    using System.Reflection.PortableExecutable;

    public sealed class EmbeddedResourceReader : IDisposable
    {
        private FileStream FileStream;
        private PEReader PEReader;
        private MetadataReader MetadataReader;

        /// <summary>
        /// Holds one entry per full resource name and uses the default case-sensitive comparer;
        /// every lookup reads from it.
        /// </summary>
        private readonly Dictionary<String, ManifestResourceHandle> ResourceMap = new Dictionary<String, ManifestResourceHandle>();

        /// <summary>
        /// The metadata reader reads memory owned by the PE reader, so it is only nulled, not
        /// disposed. The name map is left filled.
        /// </summary>
        public void Dispose()
        {
            this.FileStream?.Dispose();
            this.FileStream = null;
            this.PEReader?.Dispose();
            this.PEReader = null;
            this.MetadataReader = null;
        }

        public Boolean Open(String filePath)
        {
            try
            {
                // Cleared first so that names from a library opened earlier never carry over into
                // this one.
                this.ResourceMap.Clear();

                this.FileStream = File.OpenRead(filePath);
                this.PEReader = new PEReader(this.FileStream);
                this.MetadataReader = this.PEReader.GetMetadataReader();

                // Create a dictionary of all resources stored within the library.
                var resources = this.MetadataReader.ManifestResources;
                foreach (var handle in resources)
                {
                    var resource = this.MetadataReader.GetManifestResource(handle);
                    var resourceName = this.MetadataReader.GetString(resource.Name);

                    // The indexer keeps the last handle for a repeated name rather than throwing.
                    this.ResourceMap[resourceName] = handle;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to open embedded resource files");
            }

            // Reached only after an exception, so a partly built index is emptied and later
            // lookups fail.
            this.ResourceMap.Clear();

            return false;
        }

        // Attempts to find a resource file that matches the filename.
        public Boolean TryFindResourceFilePath(String resourceFileName, out String resourceFilePath)
        {
            // The leading dot ties the match to a whole name segment: "logo.png" becomes
            // ".logo.png", which matches "App.Images.logo.png" but not "App.Images.biglogo.png".
            if (resourceFileName[0] != '.')
            {
                resourceFileName = "." + resourceFileName;
            }

            // Scan the items looking for the file name.
            foreach (var resourcePath in this.ResourceMap.Keys)
            {
                if (!resourcePath.EndsWithNoCase(resourceFileName))
                {
                    continue;
                }

                // The first matching key in the dictionary's enumeration order is returned.
                resourceFilePath = resourcePath;
                return true;
            }

            resourceFilePath = null;

            return false;
        }

        public Boolean TryReadBinaryResource(String resourceName, out Byte[] resourceBytes)
        {
            try
            {
                if (this.TryGetBlobReader(resourceName, out var blobReader))
                {
                    // Each manifest resource in the resources block starts with a 4-byte
                    // little-endian length, which is read before the payload.
                    var length = (Int32)blobReader.ReadUInt32();

                    // A zero-length resource gives null bytes and a false result, the same as a
                    // missing resource.
                    resourceBytes = length > 0 ? blobReader.ReadBytes(length) : null;
                    return (resourceBytes is not null);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to read binary resource from embedded resource file");
            }

            resourceBytes = null;

            return false;
        }

        public Boolean SaveResource(String resourceName, String filePath)
        {
            try
            {
                if (this.TryGetBlobReader(resourceName, out var blobReader))
                {
                    var buffer = new Byte[4096];

                    using var fileStream = File.Create(filePath, buffer.Length);
                    // Copies at most 4096 bytes per pass, so a 10,000-byte resource is written as
                    // 4096, 4096 and 1808 bytes. A zero length leaves an empty file and still
                    // returns true.
                    for (var remainingBytes = (Int32)blobReader.ReadUInt32(); remainingBytes > 0;)
                    {
                        var bufferBytes = Math.Min(remainingBytes, buffer.Length);

                        blobReader.ReadBytes(bufferBytes, buffer, 0);
                        fileStream.Write(buffer, 0, bufferBytes);

                        remainingBytes -= bufferBytes;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to extract embedded resource file");
            }

            return false;
        }

        private Boolean TryGetBlobReader(String resourceName, out BlobReader blobReader)
        {
            if (!this.ResourceMap.TryGetValue(resourceName, out var handle))
            {
                blobReader = default(BlobReader);
                return false;
            }

            var resource = this.MetadataReader.GetManifestResource(handle);
            // The CLI header's resources directory locates the block that holds every manifest
            // resource. Each resource's Offset is measured from the start of this block.
            var resourceBlockData = this.PEReader.GetSectionData(this.PEReader.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress);

            // The reader runs from the resource's offset to the end of the block, so callers rely
            // on the length prefix to know where this resource ends.
            blobReader = resourceBlockData.GetReader((Int32)resource.Offset, resourceBlockData.Length - (Int32)resource.Offset);
            return true;
        }
    }
}
