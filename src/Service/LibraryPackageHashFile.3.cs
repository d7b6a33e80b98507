/*
 * Provides helpers for a package hash file: locating it inside the package's metadata directory,
 * listing every file under a package directory with its relative name and size, and computing a
 * Base64 SHA-256 digest per file. The private classes shape the hash file's records: a format name
 * plus one name, size and hash entry per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Zalbevan.Service
{
    public static class LibraryPackageHashFile
    {
        private const String HashFileName = "PackageHash.bin";

        private const String DefaultHashFormat = "SHA256";

        private class HashFileContent
        {
            public String HashFormat { get; set; }

            public List<FileEntry> FileEntries { get; set; }
        }

        private class FileEntry
        {
            public String FileName { get; set; }

            public Int64 FileSize { get; set; }

            public String HashBytes { get; set; }
        }

        private class PackageFileEntry
        {
            public String FilePath { get; set; }

            public String FileName { get; set; }

            public Int64 FileSize { get; set; }
        }

        private static String GetHashFilePath(String directoryPath)
        {
            return Path.Combine(directoryPath, LibraryPackageMetadata.DirectoryName, HashFileName);
        }

        private static IEnumerable<PackageFileEntry> EnumerateFiles(String directoryPath)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);

            // Lazy because of yield, so directory errors surface during enumeration. Each file
            // named PackageHash.bin in any subdirectory is skipped, case-insensitively, so the
            // hash file never hashes itself.
            foreach (var fileInfo in directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (fileInfo.Name.EqualsNoCase(HashFileName))
                {
                    continue;
                }

                // Relative to the package root: root C:\pkg and file C:\pkg\bin\a.dll give
                // bin\a.dll.
                var fileName = Path.GetRelativePath(directoryPath, fileInfo.FullName);

                yield return new PackageFileEntry
                {
                    FilePath = fileInfo.FullName,
                    FileName = fileName,
                    FileSize = fileInfo.Length,
                };
            }
        }

        private static String ComputeHash(String filePath, SHA256 sha256)
        {
            try
            {
                using (var inputStream = File.OpenRead(filePath))
                {
                    // The caller's SHA256 instance is reused for each file; if opening or reading
                    // fails, the error is logged and null is returned instead of throwing.
                    var hashBytes = sha256.ComputeHash(inputStream);

                    return hashBytes.ToBase64String();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to compute hash for file '" + filePath + "'");
            }

            return null;
        }
    }
}
