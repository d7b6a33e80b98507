namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Creates a sanitized TEMPORARY copy of a live Service log so the log-collector ZIP can
    /// contain it, while the original Service log file (that the logger is still writing to)
    /// is left completely untouched.
    ///
    /// <para>
    /// Takes the same approach as the Zalbevan Browser: instead of parsing the log structure,
    /// a small fixed set of identifying strings (Windows user name, profile / data / install paths,
    /// and the derived string forms) is substituted for an anonymized placeholder with a
    /// single regular-expression pass.
    /// </para>
    ///
    /// <para>
    /// Even as-is this can give us a reasonable chance of being able to reproduce exceptions
    /// that are in the logs.
    /// </para>
    /// </summary>
    public sealed class SentryScrubbedLog : IDisposable
    {
        /// <summary>
        /// Log files larger than this are not copied.
        /// </summary>
        private const long FileSizeMaximumInBytes = 1024 * 1024;

        private const Int32 ReadAttemptMaximumCount = 3;

        public const string ScrubbedFileSuffix = ".sentry.log";

        public String FilePath { get; private set; }

        private SentryScrubbedLog(String filePath)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// Deletes the temporary copy. Clearing FilePath makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.FilePath is not null)
            {
                _ = IoHelpers.DeleteFile(this.FilePath);

                this.FilePath = null;
            }
        }

        public static SentryScrubbedLog FromLogFile(String sourceFilePath)
        {
            try
            {
                if (IoHelpers.FileExists(sourceFilePath) == false)
                {
                    // We don't care, move along
                    Tracer.Trace($"Log file '{sourceFilePath}' does not exist");
                    return null;
                }

                var fileSize = IoHelpers.GetFileSize(sourceFilePath);

                // The limit is 1,048,576 bytes. A larger file gives null rather than a partial
                // copy.
                if (fileSize > FileSizeMaximumInBytes)
                {
                    Tracer.Warning($"Log file '{Path.GetFileName(sourceFilePath)}' is {fileSize}-bytes, that's way too large -- we are not interested in this file");
                    return null;
                }

                var sourceText = IoHelpers.ReadTextFile(sourceFilePath);

                if (String.IsNullOrEmpty(sourceText))
                {
                    // We don't care, move along
                    return null;
                }

                // "service.log" becomes "service.sentry.log" in the same directory as the source.
                var targetFilePath = Path.ChangeExtension(sourceFilePath, null) + ScrubbedFileSuffix;

                if (IoHelpers.WriteTextFile(targetFilePath, Scrub(sourceText)) == false)
                {
                    Tracer.Warning($"Failed to extract and sanitize Sentry data from '{targetFilePath}'");
                    return null;
                }

                // The caller owns this and must dispose it to remove the copy. Null means there is
                // nothing to clean up.
                return new SentryScrubbedLog(targetFilePath);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to read or copy log file '{sourceFilePath}'");
                return null;
            }
        }

        public static String ReadScrubbedTail(String sourceFilePath, Int32 maximumByteCount)
        {
            try
            {
                if(IoHelpers.FileExists(sourceFilePath) == false)
                {
                    // We don't care, move along
                    Tracer.Trace($"Log file '{sourceFilePath}' does not exist");
                    return null;
                }

                // A zero or negative budget gives null before the file is opened.
                if (maximumByteCount < 1)
                {
                    return null;
                }

                // FileShare.ReadWrite allows opening the file while the logger still holds it open
                // for writing.
                using (var fs = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Read the tail of the log file; if it starts in the middle of a line,
                    // skip up to the first line break so that only whole lines remain.

                    var startOffset = Math.Max(0L, fs.Length - maximumByteCount);
                    // This cannot overflow because it is at most maximumByteCount. For example, a
                    // 10,000-byte file with a budget of 4,096 gives start 5,904 and count 4,096.
                    var byteCount = (Int32)(fs.Length - startOffset);
                    var skipScan = startOffset == 0L;

                    if (skipScan == false)
                    {
                        // If the byte just before the tail is a line feed, the tail already starts
                        // on a whole line and nothing is skipped. Otherwise skipping the first
                        // line also drops any UTF-8 character cut at the start offset.
                        fs.Position = startOffset - 1;
                        skipScan = fs.ReadByte() == '\n';
                        fs.Position = startOffset;
                    }

                    var bytes = new Byte[byteCount];
                    var bytesRead = 0;
                    // Read may return fewer bytes than asked, so this loops. It stops early if the
                    // file shrank.
                    while (bytesRead < bytes.Length)
                    {
                        var read = fs.Read(bytes, bytesRead, bytes.Length - bytesRead);
                        if (read == 0) { break; }
                        bytesRead += read;
                    }

                    var text = Encoding.UTF8.GetString(bytes, 0, bytesRead);

                    if (skipScan == false)
                    {
                        // Skip the first (probably incomplete) line
                        var newLine = text.IndexOf('\n');

                        text = (newLine >= 0)
                            ? text.Substring(newLine + 1)
                            : String.Empty;
                    }

                    if (String.IsNullOrEmpty(text))
                    {
                        return null;
                    }

                    // Drop the empty element left behind by a trailing line break
                    var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    if (lines.Length > 0 && lines[lines.Length - 1].Length == 0)
                    {
                        Array.Resize(ref lines, lines.Length - 1);
                    }

                    // Both line-break styles come out as Environment.NewLine.
                    var content = String.Join(Environment.NewLine, lines);

                    if (String.IsNullOrWhiteSpace(content))
                    {
                        return null;
                    }

                    // Scrubbing can lengthen the text, since a placeholder may be longer than what
                    // it replaces, and line breaks may change. So the byte budget is applied again
                    // afterwards.
                    return TrimToMaximumByteCount(Scrub(content), maximumByteCount);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to read or copy Sentry's tail data from '{sourceFilePath}'");
                return null;
            }
        }

        /// <summary>
        /// Drops the start of the text (whole lines only) until at most
        /// <paramref name="maximumByteCount"/> bytes of whole lines remain.
        /// </summary>
        private static String TrimToMaximumByteCount(String text, Int32 maximumByteCount)
        {
            // Only whole leading lines are dropped. If the last line alone exceeds the budget, the
            // result is null. For example, 5,000 bytes with a budget of 4,096 gives an excess of
            // 904, and lines are dropped until at least 904 bytes are gone.
            var excessByteCount = Encoding.UTF8.GetByteCount(text) - maximumByteCount;
            var startOffset = 0;

            while (excessByteCount > 0)
            {
                var newLine = text.IndexOf('\n', startOffset);
                if (newLine < 0)
                {
                    return null;
                }

                // Each line is counted with its '\n', so a "\r\n" ending goes with it.
                excessByteCount -= Encoding.UTF8.GetByteCount(text.AsSpan(startOffset, newLine - startOffset + 1));
                startOffset = newLine + 1;
            }

            var result = text.Substring(startOffset);

            return String.IsNullOrWhiteSpace(result)
                ? null
                : result;
        }

        /// <summary>
        /// Replaces, in a single regular-expression pass that never rescans its own output
        /// (.NET regular expressions don't), every occurrence of the fixed set of identifying
        /// strings with an anonymized placeholder.
        ///
        /// For the Windows user name, user profile and directory -paths:
        /// <list type="bullet">
        /// <item>Paths additionally have each path separator swapped for the other.</item>
        /// </list>
        /// </summary>
        public static String Scrub(String text)
        {
            if (String.IsNullOrEmpty(text)) { return text; }

            var replacements = new List<(string, string)>();

            // Unset values and values under three characters add nothing. If nothing remains, the
            // text comes back unchanged.
            AddPathReplacements(replacements, Helpers.GetZalbevanDataDirectory(), "%ZALBEVAN_DATA%");
            AddPathReplacements(replacements, Helpers.GetZalbevanBinaryDirectory(), "%ZALBEVAN_BINARY%");
            AddPathReplacements(replacements, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USER_PROFILE%");
            AddReplacement(replacements, Environment.UserName, "%USER_NAME%");

            if (replacements.Count == 0)
            {
                return text;
            }

            // Longer strings take precedence over the shorter strings they contain
            replacements = replacements.OrderByDescending(_ => _.Item1.Length).ToList();

            // Escaping makes backslashes and dots in paths match literally. The alternation takes
            // the first alternative that matches at a position, which is why the longest-first
            // sort makes a profile path win over the user name inside it.
            var pattern = String.Join("|", replacements.Select(_ => Regex.Escape(_.Item1)));

            // Each match is mapped back with a case-insensitive lookup, because IgnoreCase can
            // match text whose case differs from the stored value.
            return Regex.Replace(
                text,
                pattern,
                match => replacements.First(_ => _.Item1.EqualsNoCase(match.Value)).Item2,
                RegexOptions.IgnoreCase);
        }

        private static void AddPathReplacements(List<(String, String)> replacements, String path, String placeholder)
        {
            if (String.IsNullOrEmpty(path)) { return; }

            // Trailing separators are removed so the path matches with or without one.
            var basePath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            AddReplacement(replacements, basePath, placeholder);
            // These add the all-forward and all-backward separator forms. Where both separators
            // are the same character, the variants equal basePath and are dropped as duplicates.
            AddReplacement(replacements, basePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), placeholder);
            AddReplacement(replacements, basePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), placeholder);
        }

        private static void AddReplacement(List<(String, String)> replacements, String value, String placeholder)
        {
            // Skip values shorter than three characters
            if (String.IsNullOrEmpty(value) || value.Length < 3)
            {
                return;
            }
            
            // Only one entry is kept per string, ignoring case. The first placeholder added wins,
            // so the call order in Scrub decides which placeholder applies when two sources give
            // the same string.
            if (replacements.Any(_ => _.Item1.EqualsNoCase(value)) == false)
            {
                replacements.Add((value, placeholder));
            }
        }
    }
}
