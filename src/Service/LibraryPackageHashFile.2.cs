namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Library package file hash file.
    /// Contains a summary of all the files in a package with file names, sizes
    /// and a SHA256 hash of the file content.
    /// <para>
    /// The main purpose is to make sure no other files have been added
    /// or removed from plugin packages.
    /// </para>
    /// </summary>
    public static class LibraryPackageHashFile
    {

        /// <summary>
        /// Shape of the JSON stored in the hash file: the hash algorithm name plus one entry per
        /// package file.
        /// </summary>
        private class HashFileManifest
        {
            public String HashFormat { get; set; }
            public List<HashFileEntry> FileEntries { get; set; }
        }

        [DebuggerDisplay("Name '{"+ nameof(FileName) + "}' Size {" + nameof(FileSize) + "}")]
        private class HashFileEntry
        {
            public String FileName { get; set; }
            public Int64 FileSize { get; set; }
            /// <summary>
            /// Base64 text of the SHA256 digest of the file content, as produced by ComputeHash; 32
            /// bytes give 44 characters.
            /// </summary>
            public String HashBytes { get; set; }
        }

        private const String HashFileName = "PackageHash.bin";

        private const String HashAlgorithmName = "SHA256";

        /// <summary>
        /// Built with '/' separators to match the zip entry names. EnumerateFiles puts the same
        /// prefix before each package-relative name, so the hash file never lists itself.
        /// </summary>
        private static readonly String HashFileArchiveFilePath =
            "PackageDirectory" + Path.AltDirectorySeparatorChar + Install.ExtensionDataDirectoryName +
            Path.AltDirectorySeparatorChar + HashFileName;

        /// <summary>
        /// Gets the relative path of the hash file inside code portion of library package.
        /// </summary>
        public static String HashFileArchivePath => HashFileArchiveFilePath;

        /// <summary>
        /// Verify a hash file.
        /// Logs errors by itself.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">Directory where the package is.</param>
        /// <returns>True if the hash file verifies.</returns>
        public static Boolean VerifyHashFile(String pluginPackageDirectoryPath)
        {
            try
            {
                Tracer.Trace($"PackageDirectory: {pluginPackageDirectoryPath}");

                if (!Directory.Exists(pluginPackageDirectoryPath))
                {
                    Tracer.Error("Directory not exist");
                    return false;
                }

                // The stored manifest must be readable and decode to an object, and anything else
                // fails verification instead of throwing.
                if (!SimpleEncryption.TryReadStringFromFile(GetHashFilePath(pluginPackageDirectoryPath),
                        out var hashFileContent, 73) ||
                    !JsonHelpers.TryDeserializeAnyObject(hashFileContent, out HashFileManifest hashFileData)
                    || hashFileData == null)
                {
                    Tracer.Error("Failed to read or decode a hash file");
                    return false;
                }

                var hasher = SHA256.Create();
                try
                {
                    // Only SHA256 manifests are accepted, and the name compares without regard to
                    // case.
                    if (!hashFileData.HashFormat.EqualsNoCase(HashAlgorithmName))
                    {
                        Tracer.Error("Unknown hash format");
                        return false;
                    }

                    // Stored names are normalized to '/' so they match the names EnumerateFiles
                    // yields. Two entries that map to the same name make ToDictionary throw, and
                    // the outer catch turns that into false. Lookups are case-sensitive, so a file
                    // whose name differs only in case counts as unknown.
                    var storedEntries = hashFileData.FileEntries.ToDictionary(
                        (keySelector) => keySelector.FileName.Replace('\\', '/'),
                        (valueSelector) => valueSelector);

                    // Uknown files
                    foreach (var actualFile in EnumerateFiles(pluginPackageDirectoryPath))
                    {
                        // Every file on disk, apart from the skipped signature, key and hash
                        // files, must appear in the manifest, and verification stops at the first
                        // mismatch.
                        if (!storedEntries.TryGetValue(actualFile.FileName, out var entry))
                        {
                            Tracer.Error($"Unknown file {actualFile.FileName}");
                            return false;
                        }

                        // Size is compared before hashing, so a wrong-sized file is rejected
                        // without reading its content.
                        if (actualFile.FileSize != entry.FileSize)
                        {
                            Tracer.Error($"Wrong size: {actualFile.FileName}");
                            return false;
                        }

                        // The one hasher is reused for every file, because ComputeHash starts a
                        // fresh digest on each call.
                        var actualHash = ComputeHash(actualFile.FilePath, hasher);
                        if (!actualHash.EqualsNoCase(entry.HashBytes))
                        {
                            Tracer.Error($"Wrong hash for {actualFile.FileName}");
                            return false;
                        }

                        // Remove verified files from the stored entries
                        storedEntries.Remove(actualFile.FileName);
                    }

                    // Missing files
                    if (storedEntries.Count > 0)
                    {
                        // Entries never matched on disk are missing files, and only the first of
                        // them is named in the log.
                        Tracer.Error($"{storedEntries.Count} files are missing: {storedEntries.First().Value.FileName}");
                        return false;
                    }

                    Tracer.Trace("Hash File details match the package");
                    return true;
                }
                finally
                {
                    hasher?.Dispose();
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "VerifyHashFile");
            }
            return false;
        }

        /// <summary>
        /// Get the hash file path in a package directory.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">Opened Package directory.</param>
        /// <returns>Path to file.</returns>
        public static String GetHashFilePath(String pluginPackageDirectoryPath)
        {
            return Path.Combine(pluginPackageDirectoryPath, Install.ExtensionDataDirectoryName, HashFileName);
        }

        /// <summary>
        /// Create a quick signature (like hash file) but of the content, not the file.
        /// </summary>
        /// <param name="pluginPackageDirectoryPath">Opened Package directory that contains files.</param>
        /// <param name="quickHashString">String containing all the contents, for quick comparing.</param>
        /// <returns>True if all went ok.</returns>
        public static Boolean TryCreateQuickHash(String pluginPackageDirectoryPath, out String quickHashString)
        {
            quickHashString = null;
            try
            {
                Tracer.Trace($"pluginPackageDirectoryPath: {pluginPackageDirectoryPath}");
                // The quick hash is rebuilt from the files on disk, not read from the stored
                // manifest, so it reflects the current package content.
                if (!LibraryPackageHashFile.TryCreateHashFileContent(
                        pluginPackageDirectoryPath,
                        out var hashFileData))
                {
                    return false;
                }

                // Sorted entries
                hashFileData.FileEntries.Sort(
                    (first, second) => String.Compare(first.FileName, second.FileName, true));

                // Sorting by name without regard to case makes the result independent of the order
                // files are enumerated in. Each entry becomes a line such as
                // "lib/a.dll,1024,<Base64 hash>", and that line's 32-byte SHA256 is fed into the
                // final digest, so the result is a SHA256 over the concatenated line hashes.
                using var hasher = SHA256.Create();
                using var finalHasher = SHA256.Create();
                foreach (var entry in hashFileData.FileEntries)
                {
                    var inputLine = $"{entry.FileName},{entry.FileSize},{entry.HashBytes}";
                    var inputBytes = Encoding.UTF8.GetBytes(inputLine);
                    var lineHash = hasher.ComputeHash(inputBytes);

                    // This is the right way to loop in the buffer and transform
                    _ = finalHasher.TransformBlock(lineHash, 0, lineHash.Length, null, 0);
                }
                // The final digest must be finished before Hash can be read. With no files at all,
                // the result is the SHA256 of empty input.
                _ = finalHasher.TransformFinalBlock(Array.Empty<Byte>(), 0, 0);

                quickHashString = finalHasher.Hash.ToHexString("");

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "TryCreateQuickHash");
            }
            return false;
        }

        /// <summary>
        /// Open a package and extract the hash file, if it exists.
        /// </summary>
        /// <param name="pluginPackageFilePath">Code package to open.</param>
        /// <param name="hashFilePath">Where to save the signature file.</param>
        /// <returns>True if the file was extracted.</returns>
        public static Boolean ExtractHashFile(String pluginPackageFilePath, String hashFilePath)
        {
            // Looks up the hash file by its '/'-separated path inside the archive.
            return ZipHelpers.ExtractToFile(pluginPackageFilePath, HashFileArchivePath, hashFilePath);
        }

        [DebuggerDisplay("Name '{"+ nameof(FileName) + "}' Size {" + nameof(FileSize) + "}")]
        private class ScannedFile
        {
            public String FilePath { get; set; }
            public String FileName { get; set; }
            public Int64 FileSize { get; set; }
        }

        /// <summary>
        /// Yields files lazily, including those in subdirectories, with names relative to the
        /// package directory and '/' separators, so "lib\a.dll" becomes "lib/a.dll".
        /// </summary>
        private static IEnumerable<ScannedFile> EnumerateFiles(String packageDirectoryPath)
        {
            var directory = new DirectoryInfo(packageDirectoryPath);

            // All files in the directory
            foreach (var fileInfo in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetRelativePath(packageDirectoryPath, fileInfo.FullName).Replace('\\','/');

                // Never hash these files
                var archiveName = "PackageDirectory" + Path.AltDirectorySeparatorChar + fileName;
                if (archiveName.EqualsNoCase(LibraryPackageSignature.SignatureFileArchivePath) ||
                    archiveName.EqualsNoCase(HashFileArchivePath) ||
                    archiveName.EqualsNoCase(LibraryPackageSignature.PublicKeyFileArchivePath))
                {
                    // The signature, public key and hash files are left out, so they are neither
                    // hashed into a manifest nor reported as unknown during verification. Names
                    // compare without regard to case.
                    continue;
                }
                yield return new ScannedFile
                {
                    FilePath = fileInfo.FullName,
                    FileName = fileName,
                    FileSize = fileInfo.Length
                };
            }
        }

        /// <summary>
        /// Builds a manifest from the files currently on disk, and returns false only when the
        /// directory does not exist.
        /// </summary>
        private static Boolean TryCreateHashFileContent(String packageDirectoryPath, out HashFileManifest hashFileData)
        {
            if (!Directory.Exists(packageDirectoryPath))
            {
                Tracer.Error("Directory not exist");
                hashFileData = null;
                return false;
            }

            using var hasher = SHA256.Create();
            hashFileData = new HashFileManifest
            {
                HashFormat = HashAlgorithmName,
                FileEntries = new List<HashFileEntry>()
            };

            foreach (var fileNameAndInfo in EnumerateFiles(packageDirectoryPath))
            {
                var hashBytes = ComputeHash(fileNameAndInfo.FilePath, hasher);
                hashFileData.FileEntries.Add(new HashFileEntry
                {
                    FileName = fileNameAndInfo.FileName,
                    FileSize = fileNameAndInfo.FileSize,
                    HashBytes = hashBytes
                });
            }

            return true;
        }

        /// <summary>
        /// Create the SHA256 hash of the given file's contents.
        /// </summary>
        /// <param name="filePath">File to hash.</param>
        /// <returns>Base64 encoded hash.</returns>
        private static String ComputeHash(String filePath, HashAlgorithm hasher)
        {
            // Read or access failures are logged and return null instead of throwing, so the
            // caller gets null in place of a hash.
            try
            {
                using var filestream = File.OpenRead(filePath);
                var sha265Bytes = hasher.ComputeHash(filestream);
                return sha265Bytes.ToBase64String();
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Failed to compute hash {filePath}");
                return null;
            }
        }
    }
}
