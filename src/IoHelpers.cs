/*
 * File helpers that log a failure and report it in their result instead of throwing.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    public static class IoHelpers
    {
        public static Boolean FileExists(String filePath) => !String.IsNullOrEmpty(filePath) && File.Exists(filePath);

        public static Boolean DirectoryExists(String directoryPath) => !String.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath);

        public static Boolean EnsureDirectoryExists(String directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot create directory '{directoryPath}'");
                return false;
            }
        }

        public static Boolean EnsureFileDirectoryExists(String filePath) => EnsureDirectoryExists(Path.GetDirectoryName(Path.GetFullPath(filePath)));

        /// <summary>Returns the file's text, or null when it cannot be read.</summary>
        public static String ReadTextFile(String filePath)
        {
            try
            {
                return File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot read file '{filePath}'");
                return null;
            }
        }

        public static Boolean TryReadTextFile(String filePath, out String text)
        {
            text = ReadTextFile(filePath);
            return text != null;
        }

        /// <summary>The name combined below the folder, or null when the result would lie outside it (a name such as "../x" or a rooted one).</summary>
        public static String CombinePathSafe(String directoryPath, String name)
        {
            var root = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, name ?? String.Empty));
            return path.StartsWith(root, StringComparison.Ordinal) && path.Length > root.Length ? path : null;
        }

        public static Boolean WriteTextFile(String filePath, String text)
        {
            try
            {
                EnsureFileDirectoryExists(filePath);
                File.WriteAllText(filePath, text);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Cannot write file '{filePath}'");
                return false;
            }
        }

        /// <summary>True when the file is gone afterwards, also when it was not there.</summary>
        public static Boolean DeleteFile(String filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete file '{filePath}'");
                return false;
            }
        }

        /// <summary>Deletes the files the path's file name matches (it may hold * and ?); true when none is left.</summary>
        public static Boolean DeleteFiles(String filePathPattern)
        {
            try
            {
                var directoryPath = Path.GetDirectoryName(Path.GetFullPath(filePathPattern));
                if (!Directory.Exists(directoryPath))
                {
                    return true;
                }

                var deleted = true;
                foreach (var filePath in Directory.GetFiles(directoryPath, Path.GetFileName(filePathPattern)))
                {
                    deleted &= DeleteFile(filePath);
                }

                return deleted;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete files '{filePathPattern}'");
                return false;
            }
        }

        /// <summary>True when the directory is gone afterwards, also when it was not there.</summary>
        public static Boolean DeleteDirectory(String directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot delete directory '{directoryPath}'");
                return false;
            }
        }

        /// <summary>The length of the file in bytes, or -1 when it cannot be read.</summary>
        public static Int64 GetFileSize(String filePath)
        {
            try
            {
                return new FileInfo(filePath).Length;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot get the size of file '{filePath}'");
                return -1;
            }
        }

        /// <summary>Moves the file, replacing the target when overwrite is set; failures throw.</summary>
        public static void MoveFile(String sourceFilePath, String targetFilePath, Boolean overwrite) => File.Move(sourceFilePath, targetFilePath, overwrite);
    }
}
