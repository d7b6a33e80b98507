/*
 * Zip archive access over System.IO.Compression. Entry names are compared with '/' separators,
 * first exactly and then without case. Failures are logged and reported in the result.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    public static class ZipHelpers
    {
        /// <summary>The entry's text, or null when the archive or the entry cannot be read.</summary>
        public static String ExtractTextFile(String zipFilePath, String entryName)
        {
            try
            {
                using var archive = ZipFile.OpenRead(zipFilePath);
                var entry = FindEntry(archive, entryName);
                if (entry == null)
                {
                    return null;
                }

                using var reader = new StreamReader(entry.Open());
                return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot read '{entryName}' from '{zipFilePath}'");
                return null;
            }
        }

        public static Boolean ExtractToFile(String zipFilePath, String entryName, String filePath)
        {
            try
            {
                using var archive = ZipFile.OpenRead(zipFilePath);
                var entry = FindEntry(archive, entryName);
                if (entry == null)
                {
                    Tracer.Error($"No '{entryName}' in '{zipFilePath}'");
                    return false;
                }

                IoHelpers.EnsureFileDirectoryExists(filePath);
                entry.ExtractToFile(filePath, true);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot extract '{entryName}' from '{zipFilePath}'");
                return false;
            }
        }

        /// <summary>Extracts every entry below the directory; entries that would land outside it fail the whole extraction.</summary>
        public static Boolean ExtractToDirectory(String zipFilePath, String directoryPath)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFilePath, directoryPath, true);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot extract '{zipFilePath}' to '{directoryPath}'");
                return false;
            }
        }

        /// <summary>The names of the archive's files (directory entries left out); empty when it cannot be read.</summary>
        public static List<String> GetFileNames(String zipFilePath)
        {
            try
            {
                using var archive = ZipFile.OpenRead(zipFilePath);
                return archive.Entries.Where(e => !e.FullName.EndsWith('/')).Select(e => e.FullName).ToList();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot read '{zipFilePath}'");
                return new List<String>();
            }
        }

        private static ZipArchiveEntry FindEntry(ZipArchive archive, String entryName)
        {
            var name = entryName.Replace('\\', '/');
            return archive.GetEntry(name) ?? archive.Entries.FirstOrDefault(e => e.FullName.EqualsNoCase(name));
        }
    }
}
