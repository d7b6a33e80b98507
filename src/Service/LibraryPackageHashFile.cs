/*
 * Builds and checks a SHA-256 manifest for an unpacked plugin package directory. EnumerateFiles
 * walks every file in the directory and gives it a forward-slash relative name, skipping the hash,
 * signature and public key files so that the manifest never covers itself.
 * TryCreateHashFileContent turns that walk into a list of name, size and Base64 hash entries, and
 * TryCreateQuickHash reduces the list to one hex digest. VerifyHashFile instead reads a stored
 * manifest and requires the files on disk and the listed entries to match one to one in name, size
 * and hash.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class LibraryPackageHashFile
    {
        // Format of the hash file archive entry.
        private const String HashFileFormatType = "SHA256";
        private const String HashFileName = "PackageHash.bin";

#pragma warning disable CA1416
        /// <summary>
        /// The forward-slash path of the manifest inside the package archive. It is also used to
        /// recognise the manifest while walking an unpacked directory.
        /// </summary>
        public static String HashFileArchivePath { get; } = $"AppData/{HashFileName}";
#pragma warning restore CA1416

        public static Boolean VerifyHashFile(String pluginPackageDirectoryPath)
        {
            try
            {
                Tracer.Trace($"Verify hash file in '{pluginPackageDirectoryPath}'");

                if (!Directory.Exists(pluginPackageDirectoryPath))
                {
                    Tracer.Error("Plugin package directory not found");
                    return false;
                }

                // Read the contents of the hash file.
                if (!SimpleEncryption.TryReadStringFromFile(GetHashFilePath(pluginPackageDirectoryPath), out var hashContentsString, 0xb6) ||
                    !JsonHelpers.TryDeserializeAnyObject<HashFileFormat>(hashContentsString, out var hashFileContent) ||
                    (hashFileContent is null))
                {
                    Tracer.Error("Hash file contents not found or invalid");
                    return false;
                }

                // One instance serves every file, because ComputeHash reinitialises the algorithm
                // on each call.
                using var hashAlgorithm = SHA256.Create();

                if (!hashFileContent.HashFormat.EqualsNoCase(HashFileFormatType))
                {
                    Tracer.Error("Unsupported hash file type");
                    return false;
                }

                // Run through the hash file list hunting for unmatched entries as we go.
                var hashMap = hashFileContent.FileEntries.ToDictionary(hashItem => hashItem.FileName.Replace('\\', '/'), hashItem => hashItem);
                foreach (var diskEntry in EnumerateFiles(pluginPackageDirectoryPath))
                {
                    // Every file on disk must remove its own entry from the map. A file with no
                    // entry means the directory holds something the manifest does not list.
                    if (!hashMap.Remove(diskEntry.FileName, out var listedEntry))
                    {
                        Tracer.Error("File name in hash list not found '" + diskEntry.FileName + "'");
                        return false;
                    }

                    // Sizes are compared before hashing, so a resized file is rejected without
                    // being read.
                    if (diskEntry.FileSize != listedEntry.FileSize)
                    {
                        Tracer.Error("File size in hash list mismatch '" + diskEntry.FileName + "'");
                        return false;
                    }

                    var fileHash = ComputeHash(diskEntry.FilePath, hashAlgorithm);
                    // Hashes are compared as Base64 text, the same form that
                    // TryCreateHashFileContent stores.
                    if (!fileHash.EqualsNoCase(listedEntry.HashBytes))
                    {
                        Tracer.Error("File hash value in hash list mismatch '" + diskEntry.FileName + "'");
                        return false;
                    }
                }

                // Entries still in the map after the walk are listed files that are no longer on
                // disk.
                if (hashMap.Count > 0)
                {
                    Tracer.Error($"{hashMap.Count} not found files in hash list, including '{hashMap.First().Value.FileName}'");
                    return false;
                }

                Tracer.Trace("All hash files verified");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected library package hash check error");
            }

            return false;
        }

        /// <summary>
        /// Gives the manifest's location in an unpacked directory, the same place that
        /// HashFileArchivePath names inside the archive.
        /// </summary>
        public static String GetHashFilePath(String pluginPackageDirectoryPath) => Path.Combine(pluginPackageDirectoryPath, "AppData", HashFileName);

        public static Boolean TryCreateQuickHash(String pluginPackageDirectoryPath, out String quickHashString)
        {
            try
            {
                Tracer.Trace($"Creating hash from '{pluginPackageDirectoryPath}'");

                if (!TryCreateHashFileContent(pluginPackageDirectoryPath, out var hashFileContent))
                {
                    quickHashString = null;
                    return false;
                }

                // Ensure ordering of file hashes is consistent. It's not critically important, but let's be tidy.
                hashFileContent.FileEntries.Sort((x, y) => String.Compare(x.FileName, y.FileName, true));

                // hashForHashes digests each entry on its own, while hashForFiles takes in those
                // digests in sorted order.
                using var hashForHashes = SHA256.Create();
                using var hashForFiles = SHA256.Create();

                foreach (var fileEntry in hashFileContent.FileEntries)
                {
                    // Include filename in hash since file hash values can match across multiple files.
                    var buffer = Encoding.UTF8.GetBytes($"{fileEntry.FileName}|{fileEntry.FileSize}|{fileEntry.HashBytes}");
                    // For an entry named bin/a.dll of 1024 bytes, the text hashed is
                    // "bin/a.dll|1024|" followed by its Base64 hash. The resulting 32-byte digest
                    // is then fed into hashForFiles.
                    var bufferHash = hashForHashes.ComputeHash(buffer);

                    hashForFiles.TransformBlock(bufferHash, 0, bufferHash.Length, null, 0);
                }

                // Finalising with no extra bytes closes the outer hash. A package with no files
                // still yields a digest.
                hashForFiles.TransformFinalBlock(Array.Empty<Byte>(), 0, 0);

                // Hash can be read only after TransformFinalBlock, so this line must come after
                // it.
                quickHashString = hashForFiles.Hash.ToHexString("");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to generate hash of hash file entries");
            }

            quickHashString = null;
            return false;
        }

        public static Boolean ExtractHashFile(String pluginPackageFilePath, String hashFilePath)
        {
            // Copies the manifest entry out of the package archive to hashFilePath. The result is
            // whatever ZipHelpers reports.
            return ZipHelpers.ExtractToFile(pluginPackageFilePath, HashFileArchivePath, hashFilePath);
        }

        /// <summary>
        /// The JSON shape of the manifest: a format name that VerifyHashFile requires to be SHA256,
        /// and one entry per file.
        /// </summary>
        private class HashFileFormat
        {
            public String HashFormat { get; set; }

            public List<FileEntry> FileEntries { get; set; }
        }

        [DebuggerDisplay("Name '{FileName}' Size {FileSize}")]
        private class FileEntry
        {
            public String FileName { get; set; }

            public Int64 FileSize { get; set; }

            /// <summary>
            /// Holds the file's SHA-256 digest as Base64 text.
            /// </summary>
            public String HashBytes { get; set; }
        }

        /// <summary>
        /// A file found on disk: its full path for reading, its relative name for matching, and its
        /// length for the size check.
        /// </summary>
        [DebuggerDisplay("Name '{FileName}' Size {FileSize}")]
        private class FileSystemEntry
        {
            public String FilePath { get; set; }

            public String FileName { get; set; }

            public Int64 FileSize { get; set; }
        }

        /// <summary>
        /// Lazy and recursive, so the directory is walked only as the caller iterates.
        /// </summary>
        private static IEnumerable<FileSystemEntry> EnumerateFiles(String dirPath)
        {
            var directoryInfo = new DirectoryInfo(dirPath);
            foreach (var fileInfo in directoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories))
            {
                // A file at AppData\PackageHash.bin under the directory becomes
                // "AppData/PackageHash.bin", which equals HashFileArchivePath and is skipped.
                var entryName = Path.GetRelativePath(dirPath, fileInfo.FullName).Replace('\\', '/');
                if (entryName.EqualsNoCase(HashFileArchivePath))
                {
                    continue;
                }

                if (entryName.EqualsNoCase(LibraryPackageSignature.SignatureFileArchivePath))
                {
                    continue;
                }

                if (entryName.EqualsNoCase(LibraryPackageSignature.PublicKeyFileArchivePath))
                {
                    continue;
                }

                yield return new FileSystemEntry
                {
                    FilePath = fileInfo.FullName,
                    FileName = entryName,
                    FileSize = fileInfo.Length
                };
            }
        }

        /// <summary>
        /// Fails only when the directory is missing. Entries are added in enumeration order and are
        /// not sorted.
        /// </summary>
        private static Boolean TryCreateHashFileContent(String pluginPackageDirectoryPath, out HashFileFormat hashFileFormat)
        {
            if (!Directory.Exists(pluginPackageDirectoryPath))
            {
                Tracer.Error("Plugin package directory not found");
                hashFileFormat = null;
                return false;
            }

            using var hashAlgorithm = SHA256.Create();

            hashFileFormat = new HashFileFormat
            {
                HashFormat = HashFileFormatType,
                FileEntries = new()
            };

            foreach (var fileEntry in EnumerateFiles(pluginPackageDirectoryPath))
            {
                // A file that cannot be read gets a null hash, and the walk continues.
                var hashBytes = ComputeHash(fileEntry.FilePath, hashAlgorithm);
                hashFileFormat.FileEntries.Add(new FileEntry
                {
                    FileName = fileEntry.FileName,
                    FileSize = fileEntry.FileSize,
                    HashBytes = hashBytes
                });
            }

            return true;
        }

        /// <summary>
        /// Returns the digest as Base64, or logs and returns null if the file cannot be opened or
        /// read.
        /// </summary>
        private static String ComputeHash(String filepath, HashAlgorithm hashAlgorithm)
        {
            try
            {
                using var fileStream = File.OpenRead(filepath);
                return hashAlgorithm.ComputeHash(fileStream).ToBase64String();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unable to generate hash from file '" + filepath + "'");
                return null;
            }
        }
    }
}
