/*
 * Opens a .NET PE file and reads its embedded manifest resources, each stored in the CLI resources
 * area as a blob with a four-byte length prefix. Open must run first: it keeps the file stream, PE
 * reader and metadata reader alive and builds a name-to-handle map. Each lookup by name goes
 * through that map, and TryGetBlobReader turns a handle into a reader positioned at the length
 * prefix. TryReadBinaryResource reads that blob whole, SaveResource streams it to disk, and
 * Dispose releases the stream and PE reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Zalbevan.Service
{
    public sealed class EmbeddedResourceReader : IDisposable
    {
        /// <summary>
        /// Keyed by full manifest resource name with exact string comparison; if two resources
        /// share a name, the last handle wins.
        /// </summary>
        private readonly Dictionary<String, ManifestResourceHandle> _resources = new Dictionary<String, ManifestResourceHandle>();

        private FileStream       _fileStream;
        private PEReader         _peReader;
        private MetadataReader   _metadataReader;

        public void Dispose()
        {
            this._fileStream?.Dispose();
            this._fileStream = null;

            this._peReader?.Dispose();
            this._peReader = null;

            // The metadata reader reads memory owned by the PE reader, so it is dropped along with
            // it.
            this._metadataReader = null;
        }

        public Boolean Open(String filePath)
        {
            try
            {
                // Removes names left from a previously opened file before the new one is read.
                this._resources.Clear();

                this._fileStream = File.OpenRead(filePath);

                this._peReader = new PEReader(this._fileStream);

                this._metadataReader = this._peReader.GetMetadataReader();

                var manifestList = this._metadataReader.ManifestResources;

                foreach (var handle in manifestList)
                {
                    var resource = this._metadataReader.GetManifestResource(handle);
                    var key = this._metadataReader.GetString(resource.Name);

                    this._resources[key] = handle;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to open assembly: " + filePath);
            }

            // Also reached when an exception occurs after some names were added, so a failed open
            // leaves the map empty.
            this._resources.Clear();
            return false;
        }

        public Boolean TryFindResourceFilePath(String resourceFileName, out String resourceFilePath)
        {
            // Names are matched by suffix with a leading dot, so "a.png" matches "....a.png"
            // but not "...xa.png". An empty name throws here.
            if (resourceFileName[0] != '.')
            {
                resourceFileName = '.' + resourceFileName;
            }

            // Search for the given resource file name

            foreach (var key in this._resources.Keys)
            {
                // Returns the first match in the dictionary's enumeration order, so when several
                // resources match, which one is found depends on that order.
                if (key.EndsWithNoCase(resourceFileName))
                {
                    resourceFilePath = key;
                    return true;
                }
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
                    // The cast reads the uint32 prefix as signed, so a prefix above Int32.MaxValue
                    // becomes negative and, like zero, yields null and false.
                    var length = (Int32)blobReader.ReadUInt32();

                    resourceBytes = length > 0
                        ? blobReader.ReadBytes(length)
                        : null;

                    return resourceBytes != null;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to read binary resource: " + resourceName);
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
                    var buffer = new Byte[65536];

                    using (var outputStream = File.Create(filePath, buffer.Length))
                    {
                        // Copied in 64 KiB pieces: a 150000-byte resource is written as 65536,
                        // 65536 and 18928 bytes. A zero length leaves an empty file and still
                        // returns true.
                        var length = (Int32)blobReader.ReadUInt32();

                        while (length > 0)
                        {
                            var count = Math.Min(length, buffer.Length);

                            blobReader.ReadBytes(count, buffer, 0);

                            outputStream.Write(buffer, 0, count);

                            length -= count;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to save resource to file: " + resourceName + " -> " + filePath);
            }

            return false;
        }

        private bool TryGetBlobReader(String resourceName, out BlobReader blobReader)
        {
            if (this._resources.TryGetValue(resourceName, out var handle))
            {
                var resource = this._metadataReader.GetManifestResource(handle);

                // GetSectionData returns memory from the start of the resources directory to the
                // end of its section, and manifest resource offsets are relative to that start.
                var imageMemoryBlock = this._peReader.GetSectionData(this._peReader.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress);

                // The reader spans from the resource's offset to the end of that block, so it
                // starts at the length prefix and each caller reads the length itself.
                blobReader = imageMemoryBlock.GetReader((Int32)resource.Offset, imageMemoryBlock.Length - (Int32)resource.Offset);

                return true;
            }

            blobReader = default;
            return false;
        }
    }
}
