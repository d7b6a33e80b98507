/*
 * Produces masked text from log files in two ways. FromLogFile writes a scrubbed copy beside the
 * source and returns an owner that deletes it on Dispose, while ReadScrubbedTail returns masked
 * text from the end of a file without writing anything. Both rely on Scrub, which builds one
 * case-insensitive regex from the data, binary and application-data folders and the user name,
 * each mapped to a placeholder. The tail reader reads raw bytes, drops a partial first line,
 * scrubs, then trims whole lines from the front so the result fits the byte limit. Errors in
 * either entry point are logged and turn into null.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A scrubbed temporary copy of a Zalbevan log file, suitable for attaching to Sentry events. User names and
    /// directory paths are masked. Dispose the instance to delete the temporary copy.
    /// </summary>
    public sealed class SentryScrubbedLog: IDisposable
    {
        /// <summary>
        /// Appended after the source extension is removed, so a source named app.log gets a copy
        /// named app.sentry.log in the same folder.
        /// </summary>
        public const string ScrubbedFileSuffix = ".sentry.log";

        /// <summary>
        /// 1 MiB; FromLogFile skips larger files entirely rather than copying only part of them.
        /// </summary>
        private const long DefaultMaximumByteCount = 1024 * 1024;

        private const int MaximumFileReadAttemptCount = 3;

        /// <summary>
        /// Path of the scrubbed copy this instance owns; it is null once Dispose has run.
        /// </summary>
        public string FilePath { get; private set; }

        private SentryScrubbedLog(string filePath)
        {
            this.FilePath = filePath;
        }

        public void Dispose()
        {
            if (this.FilePath != null)
            {
                IoHelpers.DeleteFile(this.FilePath);
                // Clearing the path makes a repeated Dispose call do nothing.
                this.FilePath = null;
            }
        }

        /// <summary>
        /// Creates a scrubbed copy of the given log file, or null if the file doesn't exist, is too large, or
        /// scrubbing does not work.
        /// </summary>
        public static SentryScrubbedLog FromLogFile(string sourceFilePath)
        {
            try
            {
                if (!IoHelpers.FileExists(sourceFilePath))
                {
                    Tracer.Trace($"SentryScrubbedLog.FromLogFile: Log file not found, skipping attachment ({sourceFilePath}).");
                    return null;
                }
                var fileLength = IoHelpers.GetFileSize(sourceFilePath);
                // The size is checked before reading, so an oversized log is skipped without being
                // loaded.
                if (fileLength > DefaultMaximumByteCount)
                {
                    Tracer.Warning($"SentryScrubbedLog.FromLogFile: File larger than expected attachment size, skipping attachment (length: {fileLength} bytes, path: {Path.GetFileName(sourceFilePath)}).");
                    return null;
                }

                var originalText = IoHelpers.ReadTextFile(sourceFilePath);
                // An empty log gives no attachment, and no copy is written.
                if (string.IsNullOrEmpty(originalText))
                {
                    return null;
                }
                var filePath = Path.ChangeExtension(sourceFilePath, null) + ScrubbedFileSuffix;
                // WriteTextFile reports failure by returning false, which yields null instead of
                // an instance pointing at a file that may not exist.
                if (!IoHelpers.WriteTextFile(filePath, Scrub(originalText)))
                {
                    Tracer.Warning($"SentryScrubbedLog.FromLogFile: Failed to write scrubbed copy of log file ({filePath}).");
                    return null;
                }
                return new SentryScrubbedLog(filePath);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"SentryScrubbedLog.FromLogFile failed, skipping attachment ({sourceFilePath}).");
                return null;
            }
        }

        /// <summary>
        /// Reads up to the maximum byte count ending at the end of a log file, so that a long log file is not read
        /// entirely. The returned text is scrubbed. A cut-off first line is discarded entirely. Returns null if the
        /// file cannot be read or the content cannot be cut to the desired size.
        /// </summary>
        public static string ReadScrubbedTail(string sourceFilePath, int maximumByteCount)
        {
            try
            {
                if (!IoHelpers.FileExists(sourceFilePath))
                {
                    Tracer.Trace($"SentryScrubbedLog.ReadScrubbedTail: Log file not found, skipping log ({sourceFilePath}).");
                    return null;
                }
                // A zero or negative limit gives null before the file is opened.
                if (maximumByteCount < 1)
                {
                    return null;
                }
                // The share flags let the file be read while another writer holds it open, or
                // while it is deleted or renamed.
                using var stream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Example: a 5000-byte file with a 1000-byte limit starts at 4000 and reads 1000
                // bytes; a 600-byte file starts at 0 and reads all 600.
                var startPosition = Math.Max(0, stream.Length - maximumByteCount);
                // The cast cannot overflow, since the length is at most maximumByteCount.
                var bufferLength = (int)(stream.Length - startPosition);

                // When starting in the middle of the file, the first line is only complete if the preceding byte is a
                // line break.
                var startsAtLineStart = startPosition == 0;
                if (!startsAtLineStart)
                {
                    stream.Position = startPosition - 1;
                    startsAtLineStart = stream.ReadByte() == '\n';
                    // The position is restored so the buffer read starts exactly at startPosition.
                    stream.Position = startPosition;
                }

                // FileStream reads can return fewer bytes than requested, so read until the buffer is full or the
                // end of the stream is reached.
                var buffer = new byte[bufferLength];
                var bytesRead = 0;
                while (bytesRead < buffer.Length)
                {
                    var read = stream.Read(buffer, bytesRead, buffer.Length - bytesRead);
                    if (read == 0)
                    {
                        break;
                    }
                    bytesRead += read;
                }
                // Starting mid-file can split a multi-byte UTF-8 character, but the damaged bytes
                // fall in the first line, which is dropped whenever the byte before the window was
                // not a line break.
                var text = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                if (!startsAtLineStart)
                {
                    var firstLineBreakIndex = text.IndexOf('\n');
                    // With no line break in the window, it holds only part of one line, so nothing
                    // is returned.
                    text = firstLineBreakIndex < 0 ? string.Empty : text.Substring(firstLineBreakIndex + 1);
                }
                if (string.IsNullOrEmpty(text))
                {
                    return null;
                }
                // Splitting on both CRLF and LF and then joining with Environment.NewLine gives
                // every line the platform's line ending.
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                // A trailing line break leaves an empty last entry, so remove it.
                if (lines.Length > 0 && lines[lines.Length - 1].Length == 0)
                {
                    Array.Resize(ref lines, lines.Length - 1);
                }

                var tailText = string.Join(Environment.NewLine, lines);
                // Trimming runs after scrubbing, so the limit applies to the text actually
                // returned; joining with Environment.NewLine can make that text longer than the
                // bytes read.
                return string.IsNullOrWhiteSpace(tailText) ? null : TrimToMaximumByteCount(Scrub(tailText), maximumByteCount);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"SentryScrubbedLog.ReadScrubbedTail failed, skipping log ({sourceFilePath}).");
                return null;
            }
        }

        /// <summary>
        /// Removes whole lines from the start of the text until it fits into the maximum byte count. Returns null if
        /// no line break is left to cut at or the remaining text is blank.
        /// </summary>
        private static string TrimToMaximumByteCount(string text, int maximumByteCount)
        {
            // Example: 1200 bytes of text with a 1000-byte limit gives 200 excess; leading lines
            // of 150 and 80 bytes are dropped, leaving 970 bytes.
            var excessByteCount = System.Text.Encoding.UTF8.GetByteCount(text) - maximumByteCount;
            var discardEndIndex = 0;
            while (excessByteCount > 0)
            {
                var lineBreakIndex = text.IndexOf('\n', discardEndIndex);
                if (lineBreakIndex < 0)
                {
                    // When the remaining excess lies in a last line with no break after it, no
                    // whole line can be cut, so the result is dropped.
                    return null;
                }
                // The removed span includes its line break, and its UTF-8 size is what gets
                // subtracted, so multi-byte characters count in full.
                excessByteCount -= System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(discardEndIndex, lineBreakIndex + 1 - discardEndIndex));
                discardEndIndex = lineBreakIndex + 1;
            }
            var trimmed = text.Substring(discardEndIndex);
            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Scrubs text of identifying details, such as the user name and absolute directory paths. Replaces values
        /// in longest values first order.
        /// </summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var replacements = new List<(string value, string replacement)>();
            AddPathReplacements(replacements, Helpers.GetZalbevanDataDirectory(), "<datadir>");
            AddPathReplacements(replacements, Helpers.GetZalbevanBinaryDirectory(), "<bindir>");
            AddPathReplacements(replacements, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "<appdata>");
            AddReplacement(replacements, Environment.UserName, "<username>");
            // When no value qualifies, the text comes back unchanged and no regex is built.
            if (replacements.Count == 0)
            {
                return text;
            }

            // Longest values first so that a path is never partially replaced by a subpath, such as user name.
            var longestFirst = replacements.OrderByDescending(r => r.value.Length).ToList();
            var pattern = string.Join("|", longestFirst.Select(r => Regex.Escape(r.value)));
            // Each match is looked up with EqualsNoCase against the values in the same
            // longest-first order as the pattern, so the first equal value supplies the
            // placeholder.
            return Regex.Replace(text, pattern, match => longestFirst.First(r => r.value.EqualsNoCase(match.Value)).replacement, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Adds path replacements for the given value in both of its path separator variants. Ignores too short, null,
        /// and empty values.
        /// </summary>
        private static void AddPathReplacements(List<(string value, string replacement)> replacements, string value, string replacement)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // Trailing separators are removed so the folder also matches where it is written
            // without a final separator, and any separator after it stays in the text.
            var trimmed = value.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            AddReplacement(replacements, trimmed, replacement);
            // Both slash forms are added so a folder is masked however its separators are written;
            // a form identical to one already added is skipped.
            AddReplacement(replacements, trimmed.Replace('\\', '/'), replacement);
            AddReplacement(replacements, trimmed.Replace('/', '\\'), replacement);
        }

        /// <summary>
        /// Adds a replacement, unless a replacement with the same case-insensitive text value exists already. Ignores
        /// too short, null, and empty values.
        /// </summary>
        private static void AddReplacement(List<(string value, string replacement)> replacements, string value, string replacement)
        {
            // Values shorter than 3 characters are never added. Because duplicates keep the first
            // placeholder, the call order in Scrub decides which placeholder wins when two folders
            // are the same.
            if (string.IsNullOrEmpty(value) || (value.Length < 3) || replacements.Any(r => r.value.EqualsNoCase(value)))
            {
                return;
            }
            replacements.Add((value, replacement));
        }
    }
}
