namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Newtonsoft.Json;

    using Sentry;
    using Sentry.Extensibility;

    /// <summary>
    /// Sentry error monitoring for all modules
    /// 
    /// Documentation:
    /// Sentry overview: https://docs.sentry.io/
    /// Sentry .NET: https://docs.sentry.io/clients/dotnet/
    /// </summary>
    public static partial class SentryErrorMonitoring
    {
        /// <summary>
        /// Internal build state; selects the Sentry environment.
        /// </summary>
        public static bool IsInternalBuild { get; private set; } = false;

        /// <summary>
        /// The report-kind constants are plain labels; only the parsing helpers below decide
        /// whether a file is a minidump or an .ips report.
        /// </summary>
        private const string IpsReportKind = "ips";
        private const string MinidumpReportKind = "minidump";
        /// <summary>
        /// The client is created on first use and shared by every upload. Its own timeout is
        /// disabled because the upload client receives a separate timeout from the upload settings.
        /// </summary>
        private static readonly Lazy<HttpClient> sharedHttpClient = new Lazy<HttpClient>(() => new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        });
        private static bool isInitialized = false;
        private static bool isInitializing = false;
        private static readonly Object sessionLock = new Object();
        private const string SentryDsn = "https://<public-key>@<organization>.ingest.sentry.io/<project-id>";
        private const string LastOsCrashReportCheckedKey = "LastOsCrashReportChecked";
        private const string LogiDevicesContextKey = "Logi Devices";
        private const string LogiInformationContextKey = "Logi Information";
        private const string NoneConnectedMessage = "None Connected";
        /// <summary>
        /// 64 &lt;&lt; 10 is 65,536 bytes.
        /// </summary>
        private const int MaxCrashReportReadBytes = 64 << 10;
        public const string CategoryPlugin = "plugin";
        public const string CategoryProfile = "profile";
        public const string CategoryUi = "ui";
        public const string LogiPluginsContextKey = "Logi Plugins";
        public const string LogiProfileContextKey = "Logi Profile";

        private const string MinidumpUploadsTodayKey = "MinidumpUploadsToday";
        private const string MinidumpUploadWindowStartedUtcKey = "MinidumpUploadWindowStartedUtc";
        private const string MinidumpDsnKey = "MinidumpDsn";
        private const string MinidumpRetryStateKey = "MinidumpRetryState";
        private const string LastOsCrashReportCheckedFileNameKey = "LastOsCrashReportCheckedFileName";
        /// <summary>
        /// A 20-hour window, rather than 24, means a start at about the same time on the next day
        /// finds the previous window expired.
        /// </summary>
        private static readonly TimeSpan MinidumpUploadWindow = TimeSpan.FromHours(20);
        private const string ProcessHistoryFolderName = "SentryProcessHistory";
        /// <summary>
        /// Process history records older than this are removed before each new record is written.
        /// </summary>
        private static readonly TimeSpan ProcessHistoryRetention = TimeSpan.FromDays(30);

        /// <summary>
        /// Capture a first chance exception that is about to terminate the app. First chance
        /// exceptions are ordinarily NOT reported (non-blocking terminal exception policy); use
        /// this only at a whitelisted terminal boundary (marshal, presenter, command) and in the
        /// same call report the error to the user. The event is flushed with a short timeout so
        /// it survives a crash shortly afterwards.
        /// </summary>
        public static void CaptureFatalException(Exception ex, String pluginName = null, Dictionary<String, String> extraTags = null, Dictionary<String, Object> extraContexts = null, IReadOnlyList<String> fingerprint = null, List<String> attachmentFiles = null, Boolean isTerminal = false)
        {
            try
            {
                if (ex == null)
                {
                    Tracer.Error(StringTable.GetString(30877));
                    return;
                }

                EnsureSentryIsInitialized();
                if (!isInitialized)
                {
                    return;
                }

                // CreatePluginTags returns null without a plugin name, so an empty
                // case-insensitive dictionary takes its place.
                var tags = CreatePluginTags(pluginName) ?? new DictionaryNoCase<string>();
                tags["app.context"] = StringTable.GetString(31040);
                tags["exception.type"] = ex.GetType().Name;
                if (extraTags != null)
                {
                    foreach (var tag in extraTags)
                    {
                        // Caller tags are applied last, so they override the default context and
                        // exception-type tags.
                        tags[tag.Key] = tag.Value;
                    }
                }

                if (isTerminal)
                {
                    // The mark is set before capture, so this event and any later capture of the
                    // same exception carry it.
                    MarkExceptionAsTerminalCrash(ex);
                }

                CaptureException(ex, null, attachmentFiles, SentryLevel.Fatal, tags, extraContexts, fingerprint);

                // Give Sentry a chance to deliver the event before the process goes away.
                Sentry.SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(31048)); // Prio1
            }
        }

        /// <summary>
        /// Tags an exception so every capture path that inherits properties from the exception
        /// (the managed unhandled-exception hooks and the terminal marshal capture) reports it as a
        /// terminal crash.
        /// </summary>
        internal static void MarkExceptionAsTerminalCrash(Exception exception)
        {
            exception.SetSentryMechanism(StringTable.GetString(30669), null, false, true);
        }

        /// <summary>
        /// Builds the custom fingerprint used to group marshal crash events: exception type,
        /// exception name, and the throw site. A bare SetFingerprint with only a function name
        /// forces a new Sentry group on every unique exception name.
        /// </summary>
        public static List<String> BuildMarshalFingerprint(Exception ex)
        {
            // "{{ default }}" keeps Sentry's default grouping and refines it with the exception
            // type and throw site. A null exception or an unknown site gets placeholder entries,
            // so the list always has three elements.
            return new List<String> { "{{ default }}", ex?.GetType().Name ?? StringTable.GetString(30202), GetThrowSiteSignature(ex) ?? StringTable.GetString(30207) };
        }

        /// <summary>
        /// Best-effort site where an exception surfaced: the exception target site, or else the
        /// first stack frame that has a method.
        /// </summary>
        public static string GetThrowSiteSignature(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            // TargetSite is null for an exception that was created but never thrown. The stack
            // frames are the fallback.
            var target = ex.TargetSite;
            if (target != null)
            {
                return DescribeMethod(target.DeclaringType?.FullName, target.Name);
            }

            // Frames are read without file information. An exception that was never thrown has no
            // frames, and the method then returns null.
            var frames = new StackTrace(ex, false).GetFrames();
            if (frames != null)
            {
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method != null)
                    {
                        return DescribeMethod(method.DeclaringType?.FullName, method.Name);
                    }
                }
            }

            return null;
        }

        private static string DescribeMethod(String type, String name)
        {
            // A method with no declaring type is reported by name alone; otherwise it reads like
            // "Namespace.Type.Method".
            return type == null ? name : type + '.' + name;
        }

        /// <summary>
        /// Blocks (briefly) until queued Sentry events are sent. Call at planned app exit only.
        /// </summary>
        public static void Flush()
        {
            try
            {
                Sentry.SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(30188)); // Prio1
            }
        }

        /// <summary>
        /// Flushes queued Sentry events and shuts the monitoring client down. Call this at planned
        /// application exit (after <see cref="Flush"/>) so no thread races the process teardown —
        /// otherwise the native runtime can crash while the CLR unwinds.
        /// </summary>
        public static void Close()
        {
            try
            {
                Sentry.SentrySdk.Close();
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(30095)); // Prio1
            }
        }

        /// <summary>
        /// Reads the timestamp of the last OS crash report check from settings
        /// 
        /// IMPORTANT TIMEZONE BEHAVIOR:
        /// - If stored with timezone offset (e.g., +01:00): converted to UTC
        /// - If stored with 'Z' suffix: parsed as universal time
        /// - A missing or unreadable value is replaced by the current time, so older crash files are not reported again
        /// </summary>
        /// <param name="fileNameKey">The settings key to read from</param>
        /// <returns>Last check timestamp, or null if not found or empty</returns>
        internal static DateTime? GetLastCheckTimestamp(string fileNameKey)
        {
            String lastChecked = ZalbevanSettings.Instance.Get(fileNameKey, null, StringTable.GetString(30034));
            // Missing and unreadable values both reseed the key with the current time and return
            // null, so the caller skips this run.
            if (String.IsNullOrEmpty(lastChecked))
            {
                ZalbevanSettings.Instance.Set(fileNameKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), StringTable.GetString(30034));
                return null;
            }

            // Try new format first (supports timezone offsets)
            if (DateTimeOffset.TryParseExact(lastChecked, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset dateTimeOffset))
            {
                // Round-trip text with an offset or 'Z' is converted to a UTC instant.
                return dateTimeOffset.UtcDateTime;
            }

            // Backward compatibility: try parsing old "u" format (ends with 'Z')
            if (DateTime.TryParseExact(lastChecked, "u", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime parsedFromOldFormat))
            {
                return parsedFromOldFormat;
            }

            // Both formats failed, treat as never checked
            ZalbevanSettings.Instance.Set(fileNameKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), StringTable.GetString(30034));
            return null;
        }

        /// <summary>
        /// Updates the last check timestamp using current UTC time
        /// </summary>
        /// <param name="fileNameKey">The settings key to update</param>
        private static void UpdateLastCheckTimestamp(string fileNameKey)
        {
            UpdateLastCheckTimestamp(fileNameKey, DateTime.UtcNow);
        }

        /// <summary>
        /// Updates the last check timestamp using the specified UTC time, in round-trip format.
        /// </summary>
        private static void UpdateLastCheckTimestamp(string fileNameKey, DateTime utcDateTime)
        {
            ZalbevanSettings.Instance.Set(fileNameKey, utcDateTime.ToString("o", CultureInfo.InvariantCulture), StringTable.GetString(29661));
        }

        private static void ReportCrashFile(String filePath, String pluginName, String profileId, Int32 fileIndex, Int32 totalFilesToCheck)
        {
            var contexts = new Dictionary<String, Object>
            {
                {
                    "crash_file_info", new Dictionary<String, Object>
                    {
                        { "file_index", $"{fileIndex}{StringTable.GetString(27731)}{totalFilesToCheck}" },
                        { "file_name", Path.GetFileName(filePath) }
                    }
                }
            };

            // Only files with the extension checked here are parsed. Other files, and parse
            // failures that return null, get the generic message below.
            var crashSummary = filePath.EndsWith(StringTable.GetString(27705), StringComparison.OrdinalIgnoreCase) ? ParseIpsCrashSummary(filePath) : null;

            if (crashSummary != null)
            {
                // Without a thread name the label is just the thread number, e.g. "3".
                var faultingThreadLabel = crashSummary.FaultingThreadName != null
                    ? $"{crashSummary.FaultingThread}{StringTable.GetString(27200)}{crashSummary.FaultingThreadName}{StringTable.GetString(27253)}"
                    : crashSummary.FaultingThread.ToString();

                // The crash type tag is always "Crashed" on the parsed path.
                var crashType = "Crashed";

                // Human-readable title line for Sentry's Issues view.
                var crashTitle = $"{crashSummary.ExceptionType}{StringTable.GetString(27697)}{crashSummary.Signal}{StringTable.GetString(27710)}{crashSummary.CrashModule ?? "Unknown"}"
                                 + (crashSummary.CrashFunction != null ? StringTable.GetString(27691) + crashSummary.CrashFunction : "");

                // Build Sentry tags for filtering in the dashboard.
                var tags = new Dictionary<string, string>
                {
                    { "plugin_name", pluginName },
                    { "crash_type", crashType },
                };

                if (!string.IsNullOrEmpty(profileId))
                {
                    tags["profile_id"] = profileId;
                }

                // Empty summary fields produce no tag, so dashboard filters never see blank
                // values.
                if (!string.IsNullOrEmpty(crashSummary.Signal))
                {
                    tags["signal"] = crashSummary.Signal;
                }

                if (!string.IsNullOrEmpty(crashSummary.CrashModule))
                {
                    tags["faulting_module"] = crashSummary.CrashModule;
                }

                if (!string.IsNullOrEmpty(crashSummary.CrashFunction))
                {
                    tags["faulting_function"] = crashSummary.CrashFunction;
                }

                var contexts2 = new Dictionary<string, object>
                {
                    {
                        "crash_details", new Dictionary<String, String>
                        {
                            { "exceptionType", crashSummary.ExceptionType ?? "" },
                            { "signal", crashSummary.Signal ?? "" },
                            { "termination", crashSummary.Termination ?? "" },
                            { "faultingThread", faultingThreadLabel },
                            { "topFrames", crashSummary.TopFrames ?? "" }
                        }
                    }
                };

                // The file index and name context is merged in so both paths carry it. There is no
                // key clash with crash_details.
                foreach (var kv in contexts)
                {
                    contexts2[kv.Key] = kv.Value;
                }

                CaptureMessage(message: crashTitle, attachmentFiles: new List<string> { filePath }, level: SentryLevel.Fatal, tags: tags, contexts: contexts2);
            }
            else
            {
                var tags = new Dictionary<string, string>
                {
                    { "plugin_name", pluginName },
                };
                if (!string.IsNullOrEmpty(profileId))
                {
                    tags["profile_id"] = profileId;
                }

                CaptureMessage(message: StringTable.GetString(27155), attachmentFiles: new List<string> { filePath }, level: SentryLevel.Fatal, tags: tags, contexts: contexts);
            }
        }

        /// <summary>
        /// Gets managed crash events that were written after the specified timestamp.
        /// Returns a dictionary of PID -> exception type for crash report enhancement. Enumeration
        /// stops once <paramref name="maxEvents"/> files were examined or the optional
        /// <paramref name="selectiveBudget"/> measured by <paramref name="elapsedStopwatch"/> has elapsed.
        /// </summary>
        private static Dictionary<int, string> GetManagedCrashEvents(
            DateTime greaterThenDate, Stopwatch elapsedStopwatch = null, TimeSpan? selectiveBudget = null,
            int maxEvents = int.MaxValue)
        {
            var crashEvents = new Dictionary<int, string>();

            try
            {
                var crashEventsDirectory = Path.Combine(Tracer.GetLogFileDirectory(), StringTable.GetString(27417));
                if (!Directory.Exists(crashEventsDirectory))
                {
                    // Nothing can have been recorded, so this is exhaustively complete.
                    return crashEvents;
                }

                var eventsCounter = 0;
                foreach (var file in Directory.EnumerateFiles(crashEventsDirectory, StringTable.GetString(27443)))
                {
                    // The time budget applies only when both a stopwatch and a budget are
                    // supplied. When either limit is hit, the events gathered so far are returned
                    // as they stand.
                    if (eventsCounter >= maxEvents || (elapsedStopwatch != null && selectiveBudget.HasValue && elapsedStopwatch.Elapsed >= selectiveBudget.Value))
                    {
                        Tracer.Trace($"{StringTable.GetString(26826)}{eventsCounter}{StringTable.GetString(27431)}");
                        return crashEvents;
                    }
                    // The counter rises before the timestamp filter, so files too old to report
                    // still use up maxEvents.
                    eventsCounter++;

                    (Int32 pid, String exceptionType)? fileResults = ParseManagedCrashFilename(Path.GetFileNameWithoutExtension(file));

                    if (new FileInfo(file).LastWriteTimeUtc <= greaterThenDate)
                    {
                        continue;
                    }

                    if (fileResults.HasValue)
                    {
                        // When several files name the same PID, the first one enumerated wins.
                        // Directory enumeration order is not sorted.
                        if (crashEvents.ContainsKey(fileResults.Value.pid))
                        {
                            continue;
                        }
                        crashEvents[fileResults.Value.pid] = fileResults.Value.exceptionType;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(StringTable.GetString(26766), e);
            }

            return crashEvents;
        }

        /// <summary>
        /// Targeted alternative to the full <c>CrashEvents</c> enumeration: reads only the files
        /// that can describe a pending report — those whose embedded PID belongs to a report-worthy
        /// crash file and that were written after the processed-crash checkpoint.
        /// </summary>
        private static Dictionary<int, string> GetManagedCrashEventsForPids(
            DateTime greaterThanDate,
            IEnumerable<int> pids,
            Stopwatch elapsedStopwatch,
            TimeSpan budget,
            out bool complete)
        {
            var crashEvents = new Dictionary<int, string>();
            // An empty probe set carries no work, so report complete rather than forcing wasted
            // full-scan work downstream.
            complete = true;
            try
            {
                var crashEventsDirectory = Path.Combine(Tracer.GetLogFileDirectory(), StringTable.GetString(26636));
                if (!Directory.Exists(crashEventsDirectory))
                {
                    return crashEvents;
                }

                foreach (var pid in pids)
                {
                    foreach (var file in Directory.EnumerateFiles(crashEventsDirectory, $"{StringTable.GetString(26675)}{pid}{StringTable.GetString(26662)}"))
                    {
                        // The budget is checked before each file, not before each PID, so PIDs
                        // with no matching files cost no check.
                        if (elapsedStopwatch.Elapsed >= budget)
                        {
                            complete = false;
                            return crashEvents;
                        }

                        if (new FileInfo(file).LastWriteTimeUtc <= greaterThanDate)
                        {
                            continue;
                        }

                        var fileResults = ParseManagedCrashFilename(Path.GetFileNameWithoutExtension(file));
                        if (fileResults.HasValue)
                        {
                            crashEvents[pid] = fileResults.Value.exceptionType;
                            // Only the first parsable, new-enough file per PID is kept; remaining
                            // files for that PID are not read.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(StringTable.GetString(26665), e);
                complete = false;
            }

            return crashEvents;
        }

        /// <summary>
        /// Parses a managed crash report filename and returns the PID and exception type
        /// </summary>
        /// <param name="filename">The crash report filename</param>
        /// <returns>Tuple containing PID and exception type, or null if parsing fails</returns>
        internal static (Int32 pid, String exceptionType)? ParseManagedCrashFilename(String filename)
        {
            String[] parts = filename.Split('-');

            // The last part is never tested as the marker, because a marker must be followed by a
            // PID part. For parts [marker, "4120", "NullReferenceException"] the result is (4120,
            // "NullReferenceException").
            for (Int32 i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] != StringTable.GetString(27114))
                {
                    continue;
                }

                // A marker followed by a non-numeric part does not end the scan; a later marker
                // can still match.
                if (i + 1 >= parts.Length || !Int32.TryParse(parts[i + 1], out Int32 pid))
                {
                    continue;
                }

                // When the PID is the final part, the exception type is null. Because the name was
                // split on '-', an exception type containing '-' keeps only its first segment.
                var exceptionType = i + 2 < parts.Length ? parts[i + 2] : null;
                return (pid, exceptionType);
            }

            return null;
        }

        /// <summary>
        /// Extracts the PID from a crash file (either .dmp or .ips format)
        /// </summary>
        /// <param name="filePath">Path to the crash file</param>
        /// <returns>The extracted PID, or 0 if not found or file format is unrecognized</returns>
        private static Int32 ExtractPidFromCrashFile(String filePath)
        {
            try
            {
                // Extract just the filename from the full path
                String filename = Path.GetFileName(filePath);

                // Try .dmp file first (faster parsing)
                if (filename.EndsWith(StringTable.GetString(27024), StringComparison.OrdinalIgnoreCase))
                {
                    return ExtractPidFromDmpFilename(filename);
                }

                // Try .ips file
                if (filename.EndsWith(StringTable.GetString(27029), StringComparison.OrdinalIgnoreCase))
                {
                    // The whole .ips file is read into memory to find the PID. Other extensions,
                    // and read failures, return 0.
                    return ExtractPidFromIpsText(File.ReadAllText(filePath));
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(StringTable.GetString(27034) + filePath, ex);
            }

            return 0;
        }

        /// <summary>
        /// Extracts the PID from a crash dump filename: the file name is split by '.' and the
        /// second-to-last segment is the PID (e.g. "process.exe.20923.dmp").
        /// </summary>
        /// <param name="filename">Crash dump filename</param>
        /// <returns>The extracted PID, or 0 if not found or invalid</returns>
        internal static Int32 ExtractPidFromDmpFilename(String filename)
        {
            String[] parts = filename.Split('.');

            // At least name, PID and extension must be present. "app.dmp" splits into two parts
            // and gives 0.
            if (parts.Length < 3)
            {
                return 0;
            }

            // The PID is always the part just before the extension. "process.exe.20923.dmp" splits
            // into ["process", "exe", "20923", "dmp"], giving 20923. A negative number parses too,
            // so callers test for a value above 0.
            if (!Int32.TryParse(parts[parts.Length - 2], out Int32 pid))
            {
                return 0;
            }

            return pid;
        }

        /// <summary>
        /// Extracts PID from the text content of a .ips crash file.
        /// IPS files are JSON with the PID on the third line in format: "pid" : 20923,
        /// </summary>
        /// <param name="fileContent">Full text content of the .ips file (or at least the first few lines)</param>
        /// <returns>The extracted PID, or 0 if not found or invalid</returns>
        internal static Int32 ExtractPidFromIpsText(String fileContent)
        {
            using (var reader = new StringReader(fileContent))
            {
                // The first line is skipped unread; the PID is looked for only on the lines after
                // it.
                reader.ReadLine();

                // Read lines until we find the pid line (typically line 2)
                for (Int32 i = 0; i < 50; i++) // Search up to 50 lines for safety
                {
                    // Up to 50 further lines are read, so a report without a pid line costs at
                    // most 51 line reads.
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    var trimmedLine = line.Trim();

                    // Look for line with "pid" : (JSON format)
                    if (!trimmedLine.StartsWith(StringTable.GetString(27042), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var colonIndex = trimmedLine.IndexOf(':');
                    if (colonIndex < 0)
                    {
                        // The first line that starts like a pid entry decides the result. A
                        // malformed one ends the search with 0 rather than trying later lines.
                        break;
                    }
                    // For `"pid" : 20923,` the text after the colon is " 20923,", which trims to
                    // "20923".
                    var pidValue = trimmedLine.Substring(colonIndex + 1).Trim().TrimEnd(',');
                    if (!Int32.TryParse(pidValue, out Int32 pid))
                    {
                        break;
                    }

                    return pid;
                }
            }

            return 0;
        }

        private static Dictionary<String, String> CreateMinidumpTags(String source, String baseName, Int64 fileLength, CrashMetadata.CrashInfo ext, String environment, Boolean isLoginItem)
        {
            var tags = new Dictionary<String, String>
            {
                { "app_context", source },
                { "minidump.app.base", StringTable.GetString(26946) },
                { "minidump.app.sentry_controller", Helpers.IsZalbevanApplicationInstalled().ToString().ToLowerInvariant() },
                { "minidump.app.optionsplus", Helpers.IsOptionsPlusApplicationInstalled().ToString().ToLowerInvariant() },
                { "minidump.length.bucket", GetMinidumpSizeBucket(fileLength) },
                { "minidump.exception_is_managed", ext.IsManagedException.ToString().ToLowerInvariant() },
                { "minidump.faulting_exception", $"0x{ext.ExceptionCode:X}" },
                { "environment", environment },
                { "crash_origin", isLoginItem.ToString().ToLowerInvariant() },
            };

            if (!String.IsNullOrEmpty(baseName))
            {
                tags["minidump.app.base_name"] = baseName;
            }

            if (!String.IsNullOrEmpty(ext.FaultModule))
            {
                // The module is lower-cased so that tag values differing only in case group
                // together.
                tags["minidump.fault_module"] = ext.FaultModule.ToLowerInvariant();
            }

            return tags;
        }

        /// <summary>
        /// Buckets a minidump file size so Sentry issues stay groupable instead of one per byte.
        /// </summary>
        internal static String GetMinidumpSizeBucket(Int64 byteLength)
        {
            // The boundaries are decimal byte counts, so 999,999 bytes is in the first bucket and
            // 1,000,000 is in the second.
            if (byteLength < 1_000_000)
            {
                return StringTable.GetString(26257);
            }
            if (byteLength < 5_000_000)
            {
                return StringTable.GetString(26262);
            }
            if (byteLength < 25_000_000)
            {
                return StringTable.GetString(26268);
            }
            if (byteLength < NumericConstants.kq(85))
            {
                return StringTable.GetString(26242);
            }

            // 208 << 20 is 218,103,808 bytes. A file of exactly that size still falls in the lower
            // of the two final buckets.
            return byteLength <= 208 << 20 ? StringTable.GetString(26249) : StringTable.GetString(26289);
        }

        /// <summary>
        /// Gets the crash report folder path for the current platform
        ///
        /// Windows: %LOCALAPPDATA%\CrashDumps
        ///
        /// macOS: ~/Library/Logs/DiagnosticReports
        ///   - Native .ips crash reports written by Apple's ReportCrash
        /// </summary>
        /// <returns>Full path to the crash report folder for the current platform</returns>
        private static String GetCrashReportFolderPath()
        {
            // Every non-Windows platform takes the macOS report folder.
            if (!Helpers.IsWindows())
            {
                // macOS path
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), StringTable.GetString(26295), StringTable.GetString(26303), StringTable.GetString(26276));
            }

            // Windows path
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StringTable.GetString(26198));
        }

        /// <summary>
        /// Parses a small .ips file from disk (synchronous read).
        /// IPS format: first JSON object is metadata (up to ~1 KB), second object has exception type, crashed thread number, and threads array
        /// </summary>
        private static CrashSummary ParseIpsCrashSummary(String filePath)
        {
            try
            {
                var text = File.ReadAllText(filePath);
                return ParseIpsCrashSummaryFromText(text);
            }
            catch (Exception e)
            {
                Tracer.Warning(StringTable.GetString(26177) + filePath, e);
                return null;
            }
        }

        /// <summary>
        /// Creates tags for plugin-specific filtering in Sentry
        /// </summary>
        /// <param name="pluginName">Plugin name to tag</param>
        /// <returns>Tags dictionary with plugin name</returns>
        public static Dictionary<String, String> CreatePluginTags(String pluginName)
        {
            // The dictionary is case-insensitive, so later tag keys differing only in case
            // overwrite this one.
            if (pluginName != null)
            {
                return new DictionaryNoCase<String> { { StringTable.GetString(26538), pluginName } };
            }
            return null;
        }

        /// <summary>
        /// The setting is read afresh on every access.
        /// </summary>
        private static String DiagnosticLoggerFile => ZalbevanSettings.Instance.Get(StringTable.GetString(26453), null, StringTable.GetString(26480))?.Trim();

        public static void StartSession()
        {
            if (!isInitialized)
            {
                return;
            }

            lock (sessionLock)
            {
                try
                {
                    // The check and the start run under one lock, so concurrent callers cannot
                    // start two sessions.
                    if (!Sentry.SentrySdk.IsSessionActive)
                    {
                        Sentry.SentrySdk.StartSession();
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error(e, StringTable.GetString(25747));
                }
            }
        }


        public static void EndSession()
        {
            if (!isInitialized)
            {
                return;
            }

            lock (sessionLock)
            {
                try
                {
                    // Ending only an active session makes repeated EndSession calls harmless.
                    if (Sentry.SentrySdk.IsSessionActive)
                    {
                        Sentry.SentrySdk.EndSession(SessionEndStatus.Exited);
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error(e, StringTable.GetString(25789));
                }
            }
        }


        public static void SetLifecycleTag(LpsLifecycle phase)
        {
            if (!isInitialized)
            {
                return;
            }
            try
            {
                Sentry.SentrySdk.ConfigureScope(s => { s.SetTag(StringTable.GetString(30811), LifecycleToString(phase)); });
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(25669));
            }
        }


        private static string LifecycleToString(LpsLifecycle phase)
        {
            // Phases without an explicit label fall back to the lower-cased enum name.
            return phase == LpsLifecycle.Initializing ? StringTable.GetString(25618) : phase == LpsLifecycle.Running ? StringTable.GetString(25631) : phase == LpsLifecycle.ShuttingDown ? StringTable.GetString(25607) : phase.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Initializes Sentry lazily on first use instead of at assembly static construction.
        /// Kept idempotent so lifecycle calls, capture calls, and the explicit top-level entry
        /// point can reuse the same logic without relying on .NET static-ctor ordering.
        /// </summary>
        private static void EnsureSentryIsInitialized()
        {
            // This covers only the already-initialized case. When initialization fails, every
            // caller re-checks isInitialized and returns.
            if (!isInitialized)
            {
                Init();
            }
        }

        /// <summary>
        /// Configures the Sentry client options: DSN, optional diagnostic logging, release,
        /// environment, capture hooks and the event processor.
        /// </summary>
        private static void ConfigureOptions(SentryOptions options)
        {
            options.Dsn = StringTable.GetString(30846);
            options.DisableUnobservedTaskExceptionCapture();
            if (!String.IsNullOrEmpty(DiagnosticLoggerFile))
            {
                options.Debug = true;
                options.DiagnosticLogger = new FileDiagnosticAdapter(DiagnosticLoggerFile);
                IsInternalBuild = false;
            }
            else
            {
                options.Debug = false;
            }

            // Sessions are never started automatically; StartSession and EndSession control them
            // explicitly.
            options.AutoSessionTracking = false;
            options.CacheDirectoryPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            // Global mode shares one scope across all threads, so ConfigureScope calls here affect
            // events from every thread.
            options.IsGlobalModeEnabled = true;
            options.Release = StringTable.GetString(30446) + Helpers.ZalbevanSoftwareVersion;
            // Debug builds, which have a diagnostic log file configured, report to the same
            // environment as internal builds.
            options.Environment = IsInternalBuild || options.Debug ? StringTable.GetString(30681) : StringTable.GetString(30355);
            // Unhandled AppDomain exceptions are not captured automatically, so fatal managed
            // crashes reach Sentry only through explicit capture calls.
            options.DisableAppDomainUnhandledExceptionCapture();
            options.AddEventProcessor(new SentryErrorMonitoringEventWriter());
            options.SetBeforeSend(ScrubEventUser);
        }

        /// <summary>
        /// Replaces the event user id with the session host id (or the session id when no host id is known).
        /// </summary>
        private static SentryEvent ScrubEventUser(SentryEvent sentryEvent)
        {
            try
            {
                // Before the session is initialized, events go out with whatever user they already
                // carry.
                if (LpsSession.IsInitialized)
                {
                    // The host id is used unless it equals the placeholder value; otherwise the
                    // session id is used. ApplyGlobalScope applies the same rule.
                    var userId = LpsSession.HostId != StringTable.GetString(29905) ? LpsSession.HostId : LpsSession.SessionId;
                    if (sentryEvent.User == null)
                    {
                        sentryEvent.User = new SentryUser();
                    }

                    if (sentryEvent.User.Id != userId)
                    {
                        sentryEvent.User.Id = userId;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(29406));
            }

            // The event is returned even when the user update fails. Returning null from a
            // before-send hook would drop the event.
            return sentryEvent;
        }

        /// <summary>
        /// Applies the user id, installed application state and initial lifecycle phase to the global scope.
        /// </summary>
        private static void ApplyGlobalScope(Scope scope)
        {
            scope.User.Id = LpsSession.HostId != StringTable.GetString(29417) ? LpsSession.HostId : LpsSession.SessionId;
            var optionsPlusInstalled = Helpers.IsOptionsPlusApplicationInstalled();
            var zalbevanInstalled = Helpers.IsZalbevanApplicationInstalled();
            scope.Contexts[StringTable.GetString(29354)] = new Dictionary<String, Object>
            {
                { StringTable.GetString(29251), optionsPlusInstalled },
                { StringTable.GetString(29622), zalbevanInstalled },
                { StringTable.GetString(29515), LpsSession.SessionId }
            };
            scope.SetTag(StringTable.GetString(28716), zalbevanInstalled.ToString().ToLowerInvariant());
            scope.SetTag(StringTable.GetString(29493), optionsPlusInstalled.ToString().ToLowerInvariant());
            // The initial lifecycle phase is always Initializing. SetLifecycleTag replaces it
            // later.
            scope.SetTag(StringTable.GetString(29120), LifecycleToString(LpsLifecycle.Initializing));
            scope.Contexts[StringTable.GetString(29465)] = new { Message = StringTable.GetString(29446) };
        }

        public static void UpdateGlobalScopeDeviceData(IEnumerable<Dictionary<String, Object>> devices)
        {
            EnsureSentryIsInitialized();
            if (!isInitialized)
            {
                Tracer.Warning(StringTable.GetString(25653));
                return;
            }
            try
            {
                Sentry.SentrySdk.ConfigureScope(s =>
                {
                    // The device sequence is materialized once, so names, count and context all
                    // see the same snapshot.
                    var safeDevices = devices?.ToList();
                    if (safeDevices.IsNullOrEmpty() == false)
                    {
                        // Every device dictionary must contain the name key with a non-null value,
                        // or ToString fails inside the callback. Empty names are left out of the
                        // joined tag.
                        var deviceNames = String.Join(StringTable.GetString(30401), safeDevices.Select(devData =>
                            devData[StringTable.GetString(29088)].ToString()).Where(name => String.IsNullOrEmpty(name) == false));

                        s.SetTag(StringTable.GetString(30403), deviceNames);
                    }
                    else
                    {
                        // An empty or null list removes the names tag instead of setting it to an
                        // empty string.
                        s.UnsetTag(StringTable.GetString(30403));
                    }

                    var deviceCount = "0";
                    if (safeDevices != null)
                    {
                        // The count covers all devices, including those whose empty name was left
                        // out of the name tag.
                        deviceCount = safeDevices.Count.ToString();
                    }

                    s.SetTag(StringTable.GetString(30414), deviceCount);
                    var logiDevicesValue = new Object();
                    if (safeDevices != null && safeDevices.Count > 0)
                    {
                        logiDevicesValue = new { Devices = safeDevices };
                    }
                    else
                    {
                        logiDevicesValue = new { Message = StringTable.GetString(30210) };
                    }
                    s.Contexts[StringTable.GetString(30458)] = logiDevicesValue;
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(26061)); // Prio1
            }
        }

        /// <summary>
        /// Adds an informational breadcrumb to the Sentry scope — an event-timeline entry recording
        /// a significant user action or state transition (profile switch, device connect, plugin
        /// init…). Breadcrumbs attach to subsequent events (crashes, errors, <c>Tracer.Warning</c>
        /// captures) to reconstruct the steps that preceded them.
        /// <para>This is the standard user-facing instrumentation path; plugin- and host-side code
        /// should call this rather than reaching for <c>Sentry.SentrySdk.ConfigureScope</c> or the
        /// generic span/transaction APIs directly.</para>
        /// </summary>
        /// <param name="message">Breadcrumb message (already small-scale-scrubbed).</param>
        /// <param name="category">Breadcrumb category used for grouping in the Sentry UI.</param>
        /// <param name="data">Optional flat key/value pairs; must be an even number of non-null values.</param>
        public static void AddBreadcrumb(String message, String category, params String[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Info, data);
        }

        /// <summary>
        /// Warning-level variant of <see cref="AddBreadcrumb"/>. Use for recoverable anomalies that
        /// are worth a breadcrumb but not an event of their own.
        /// </summary>
        /// <param name="message">Breadcrumb message (already small-scale-scrubbed).</param>
        /// <param name="category">Breadcrumb category used for grouping in the Sentry UI.</param>
        /// <param name="data">Optional flat key/value pairs; must be an even number of non-null values.</param>
        public static void AddBreadcrumbWarning(String message, String category, params String[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Warning, data);
        }

        private static void AddBreadcrumbInternal(String message, String category, BreadcrumbLevel level, String[] data)
        {
            // Breadcrumbs do not trigger initialization, so any added before Sentry starts are
            // discarded. UpdateContext and the session and lifecycle calls behave the same way.
            if (!isInitialized)
            {
                return;
            }

            try
            {
                Sentry.SentrySdk.AddBreadcrumb(message: message, category: category, // e.g. "navigation", "io", "service"
                    data: PairsToDict(data), level: level);
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(26014) + category + StringTable.GetString(26017)); // Prio1
            }
        }

        /// <summary>
        /// Converts a flat <c>[key1, value1, key2, value2, …]</c> array to a dictionary.
        /// Returns <c>null</c> for a null or empty array; logs a warning when the array length
        /// is odd (malformed pair list) and drops the unpaired last value.
        /// </summary>
        private static Dictionary<String, String> PairsToDict(String[] pairs)
        {
            if (pairs == null || pairs.Length == 0)
            {
                return null;
            }

            // An odd length is only logged. The loop below stops at the last complete pair, so the
            // unpaired last value is dropped.
            if (pairs.Length % 2 != 0)
            {
                Tracer.Warning($"{StringTable.GetString(25951)}{pairs.Length}{StringTable.GetString(26019)}");
            }

            var result = new Dictionary<String, String>();
            for (var index = 0; index + 1 < pairs.Length; index += 2)
            {
                // When a key appears twice, the later value wins. A null key throws here, and the
                // caller's catch then drops the whole breadcrumb.
                result[pairs[index]] = pairs[index + 1];
            }

            return result;
        }

        /// <summary>
        /// Updates a specific context in the global Sentry scope
        /// </summary>
        /// <param name="key">Context key to update</param>
        /// <param name="value">Context value to set</param>
        public static void UpdateContext(String key, Object value)
        {
            if (!isInitialized)
            {
                return;
            }

            try
            {
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.Contexts[key] = value;
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(25881) + key + StringTable.GetString(25916)); // Prio1
            }
        }

        public static void CaptureMessage(String message, List<String> attachmentFiles = null, SentryLevel level = SentryLevel.Error, Dictionary<String, String> tags = null, Dictionary<String, Object> contexts = null, Dictionary<String, String> textAttachments = null)
        {
            try
            {
                EnsureSentryIsInitialized();

                // Check if Sentry is actually initialized before proceeding
                if (!isInitialized)
                {
                    return; // Silently skip if not initialized
                }
                Sentry.SentrySdk.CaptureMessage(message, (scope) =>
                {
                    scope.Level = level;

                    // Add custom tags for filtering in Sentry
                    AddTagsToScope(scope, tags);

                    // Add custom contexts (like device info, crash details, etc.)
                    AddContextsToScope(scope, contexts);

                    // Add file attachments (crash files get detected automatically)
                    AddAttachmentsToScope(scope, attachmentFiles);
                    AddTextAttachmentsToScope(scope, textAttachments);
                },
                SentryLevel.Info);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, StringTable.GetString(25918));
            }
        }

        public static void CaptureException(Exception exception, String message = null, List<String> attachmentFiles = null, SentryLevel level = SentryLevel.Error, Dictionary<String, String> tags = null, Dictionary<String, Object> contexts = null, IReadOnlyList<String> fingerprint = null, Dictionary<String, String> textAttachments = null)
        {
            try
            {
                EnsureSentryIsInitialized();

                // Check if Sentry is actually initialized before proceeding
                if (!isInitialized)
                {
                    return; // Silently skip if not initialized
                }

                // Without an exception the call becomes a message capture. The fingerprint is not
                // passed on that path.
                if (exception == null)
                {
                    // If no exception, treat as regular message
                    CaptureMessage(message, attachmentFiles, level, tags, contexts, textAttachments);
                    return;
                }

                // Create SentryEvent with the exception
                var sentryEvent = new Sentry.SentryEvent(exception)
                {
                    Level = level
                };

                // Add custom message if provided
                if (!String.IsNullOrEmpty(message))
                {
                    // An empty message leaves the exception's own text as the event message.
                    sentryEvent.Message = new Sentry.SentryMessage { Formatted = message };
                }
                Sentry.SentrySdk.CaptureEvent(sentryEvent, (scope) =>
                {
                    // Add custom tags for filtering in Sentry
                    AddTagsToScope(scope, tags);

                    // Add custom contexts (like device info, crash details, etc.)
                    AddContextsToScope(scope, contexts);

                    // Add file attachments (crash files get detected automatically)
                    AddAttachmentsToScope(scope, attachmentFiles);
                    AddTextAttachmentsToScope(scope, textAttachments);

                    // Add custom fingerprint for consistent issue grouping
                    if (fingerprint != null && fingerprint.Count > 0)
                    {
                        // An empty fingerprint list leaves Sentry's default grouping in place.
                        scope.SetFingerprint(fingerprint);
                    }
                });
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, StringTable.GetString(25283)); // Prio1
            }
        }

        /// <summary>
        /// Telemetry entry point for failures while installing a plugin package.
        ///
        /// Each failure carries the stage (<paramref name="operation"/>), per-plugin (local) error
        /// and package identification, plus the last lines of the plugin's log file as an attachment,
        /// so the service-side log is downloadable without server access.
        /// </summary>
        public static void ReportPluginInstallationFailure(
            string operation,
            string packageName,
            string pluginName,
            ZalbevanErrorCodes errorCode,
            string errorMessage,
            Exception exception = null,
            string pluginVersion = null)
        {
            try
            {
                EnsureSentryIsInitialized();
                if (!isInitialized)
                {
                    return;
                }

                // The message is scrubbed before it is used, so both the title and the context
                // carry the scrubbed text.
                errorMessage = SentryScrubbedLog.Scrub(errorMessage);
                var title = $"{StringTable.GetString(25211)}{operation}{StringTable.GetString(25187)}{errorMessage}";

                // Include the plugin's own log tail as an attachment
                var logTail = String.IsNullOrEmpty(pluginName) ? null : SentryScrubbedLog.ReadScrubbedTail(PluginLogFile.GetLogFilePath(pluginName), NumericConstants.kq(28));
                // The log tail is attached only when a plugin name is given and the tail is
                // non-empty. attachedPluginLog in the context records which of the two happened.
                var attachments = !String.IsNullOrEmpty(logTail)
                    ? new Dictionary<string, string> { { pluginName + StringTable.GetString(25197), logTail } }
                    : null;

                var tags = new DictionaryNoCase<string>
                {
                    { "installation.stage", operation ?? String.Empty },
                    { "installation.error_code", errorCode.ToString() },
                    { "plugin.name", pluginName ?? String.Empty },
                    { "plugin.package", packageName ?? String.Empty },
                    { "plugin.new_version", pluginVersion ?? String.Empty }
                };

                var contexts = new DictionaryNoCase<object>
                {
                    {
                        StringTable.GetString(25541), new DictionaryNoCase<object>
                        {
                            { "stage", operation ?? String.Empty },
                            { "package", packageName ?? String.Empty },
                            { "plugin", pluginName ?? String.Empty },
                            { "pluginNewVersion", pluginVersion ?? String.Empty },
                            { "shortErrorCode", errorCode.ToString() },
                            { "localErrorMessage", errorMessage ?? String.Empty },
                            { "exceptionType", exception?.GetType()?.FullName ?? String.Empty },
                            { "exceptionMessage", SentryScrubbedLog.Scrub(exception?.Message) ?? String.Empty },
                            { "attachedPluginLog", attachments != null }
                        }
                    }
                };

                // A null exception turns this into a Warning-level message event carrying the
                // title.
                CaptureException(exception, title, tags: tags, level: SentryLevel.Warning, contexts: contexts, attachmentFiles: null, textAttachments: attachments);
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(25456)); // Prio1
            }
        }

        /// <summary>
        /// Reports a non-fatal uninstall diagnostic to Sentry. The failing plugin is still removed (the manifest
        /// entry is the system registry), so these are captured as non-fatal diagnostics: "service cannot find
        /// manifest file" (main-process ReadManifest throwing) and "could not access or delete files/folders"
        /// (DeleteDirectory failing). <paramref name="exception"/> may be null when the diagnostic isn't an exception.
        /// </summary>
        public static void ReportPluginUninstallDiagnostic(string pluginName, string message, Exception exception = null)
        {
            try
            {
                var tags = CreatePluginTags(pluginName) ?? new DictionaryNoCase<string>();
                tags["error_type"] = StringTable.GetString(25406);

                // With a null exception the message alone becomes the event, as CaptureException
                // falls back to a message capture.
                CaptureException(exception, message, level: SentryLevel.Warning, tags: tags);
            }
            catch (Exception e)
            {
                Tracer.Error(e, StringTable.GetString(25389)); // Prio1
            }
        }

        private static void AddTagsToScope(Scope scope, Dictionary<string, string> tags)
        {
            if (tags == null || tags.Count == 0)
            {
                return;
            }

            foreach (var kvp in tags)
            {
                scope.SetTag(kvp.Key, kvp.Value);
            }
        }

        private static void AddContextsToScope(Scope scope, Dictionary<string, object> contexts)
        {
            if (contexts == null || contexts.Count == 0)
            {
                return;
            }

            foreach (var context in contexts)
            {
                scope.Contexts[context.Key] = context.Value;
            }
        }

        private static void AddAttachmentsToScope(Scope scope, List<string> attachmentFiles)
        {
            if (attachmentFiles == null || attachmentFiles.Count == 0)
            {
                return;
            }

            // Track attached files for context
            var attachedFiles = new List<string>();
            var failedFiles = new List<string>();

            foreach (var filePath in attachmentFiles)
            {
                try
                {
                    // Paths that are null, empty or do not exist are listed as failed instead of
                    // throwing.
                    if (IsValidAttachmentFile(filePath))
                    {
                        scope.AddAttachment(filePath, AttachmentType.Default);
                        attachedFiles.Add(Path.GetFileName(filePath));
                    }
                    else
                    {
                        failedFiles.Add(Path.GetFileName(filePath));
                    }
                }
                catch (System.IO.IOException ex)
                {
                    Tracer.Error(ex, StringTable.GetString(25322) + filePath); // Prio1
                    failedFiles.Add(Path.GetFileName(filePath));
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, StringTable.GetString(25218) + filePath); // Prio1
                    failedFiles.Add(Path.GetFileName(filePath));
                }
            }

            // Add attachment summary to context
            if (attachedFiles.Count > 0 || failedFiles.Count > 0)
            {
                // The summary is set only when at least one path was supplied. It uses file names,
                // not full paths.
                scope.Contexts[StringTable.GetString(25257)] = new Dictionary<string, object>
                {
                    { "attached_files", attachedFiles },
                    { "failed_files", failedFiles }
                };
            }
        }

        private static void AddTextAttachmentsToScope(Scope scope, Dictionary<string, string> textAttachments)
        {
            if (textAttachments == null || textAttachments.Count == 0)
            {
                return;
            }

            foreach (var kvp in textAttachments)
            {
                // Entries with an empty name or empty content are skipped silently. Content is
                // attached as UTF-8 bytes.
                if (String.IsNullOrEmpty(kvp.Key) || String.IsNullOrEmpty(kvp.Value))
                {
                    continue;
                }

                scope.AddAttachment(Encoding.UTF8.GetBytes(kvp.Value), kvp.Key, AttachmentType.Default, StringTable.GetString(25200));
            }
        }

        private static Boolean IsValidAttachmentFile(string filePath)
        {
            return !String.IsNullOrEmpty(filePath) && File.Exists(filePath);
        }

        /// <summary>
        /// Checks Windows minidump folder for new crash dumps from known processes
        /// Uses elapsed time-based limiting to prevent long startup delays
        /// </summary>
        private static void CheckAndReportWindowsMinidumps()
        {
            var elapsedStopwatch = Stopwatch.StartNew();
            var MAX_ELAPSED_TIME = TimeSpan.Zero;

            var logFolder = GetCrashReportFolderPath();

            if (!Directory.Exists(logFolder))
            {
                return;
            }

            // Get timestamp of last crash report check with timezone-aware parsing
            DateTime? lastChecked = GetLastCheckTimestamp(StringTable.GetString(24804));
            // A missing or unreadable checkpoint has just been reseeded with the current time, so
            // on that first run no older dump is reported.
            if ( lastChecked == null)
            {
                return;
            }

            var missingConfig = UploadHelpers.UploadSettings.Load();
            // The startup budget stays zero until the configuration is loaded. The same stopwatch
            // covers candidate selection, the PID scan and the uploads, so this is a total budget
            // for all three, not one per phase.
            MAX_ELAPSED_TIME = TimeSpan.FromSeconds(missingConfig.MaxStartupSeconds);

            // Build a per-day quota on top of the persisted user-facing checkpoint. The checkpoint
            // still belongs to GetLastCheckTimestamp(); this transaction state must advance only as
            // individual files are successfully uploaded, or the first deferred candidate can
            // permanently occupy the whole window.
            var counterState = LoadDailyUploadCounter(DateTime.UtcNow);
            // Both values are taken once per run. Every counter save during processing reuses this
            // start, so uploads made in this run never move the window.
            var uploadsToday = counterState.OperationalCounter;
            var counterWindowStartedUtc = counterState.WindowStartedUtc;
            var failedFileName = ZalbevanSettings.Instance.Get(StringTable.GetString(24733), null, StringTable.GetString(24766));
            var crashIndexesToReport = SelectMinidumpCandidates(
                logFolder,
                missingConfig,
                lastChecked.Value,
                () => elapsedStopwatch.Elapsed >= MAX_ELAPSED_TIME,
                failedFileName);
            if (crashIndexesToReport.Count == 0)
            {
                // An empty candidate list is final only while budget remains. After the budget ran
                // out, enumeration may have stopped early, so the checkpoint stays put and the
                // next start rescans from it.
                if (elapsedStopwatch.Elapsed < MAX_ELAPSED_TIME)
                {
                    // The checkpoint moves to now with an empty file name, because no file is
                    // pending.
                    AdvanceMinidumpCheckpoint(DateTime.UtcNow, null);
                    return;
                }

                Tracer.Trace(StringTable.GetString(24741));
                return;
            }
            MinidumpRetryState retryState = LoadMinidumpRetryState();
            // Batch the .ips-log lookup once per invocation, bounded by the same elapsed budget.
            var candidatePids = crashIndexesToReport.Select(file => ExtractPidFromDmpFilename(file.Name)).Where(pid => pid > 0).Distinct().ToList();
            // PIDs come from the dump file names. Names without a positive PID give 0 and are
            // dropped, and each PID is probed once. A budget cut leaves pidScanComplete false and
            // the map partial.
            var newLogFilesMap = GetManagedCrashEventsForPids(lastChecked.Value, candidatePids, elapsedStopwatch, MAX_ELAPSED_TIME, out var pidScanComplete);
            var minidumpUploader = new UploadHelpers.UploadClient(sharedHttpClient.Value, CreateMinidumpEndpoint(ConfiguredMinidumpDsn, StringTable.GetString(24587)), missingConfig.HttpTimeout);
            // Persistence is passed in as callbacks: the upload counter, the per-file timestamp,
            // the retry state and the checkpoint.
            ProcessMinidumpCandidates(
                crashIndexesToReport,
                missingConfig,
                newLogFilesMap,
                (file, metadata) => minidumpUploader.Upload(file, metadata),
                () => elapsedStopwatch.Elapsed,
                uploadsToday,
                count => SaveDailyUploadCounter(count, counterWindowStartedUtc),
                lastWriteUtc => UpdateLastCheckTimestamp(StringTable.GetString(28267), lastWriteUtc),
                retryState,
                SaveMinidumpRetryState,
                () => DateTime.UtcNow,
                AdvanceMinidumpCheckpoint);
        }

        /// <summary>
        /// Orders candidates by the file-system timestamp captured during enumeration.
        /// Ordinal file name is the deterministic tie-breaker for artifacts written in the same
        /// filesystem tick, preventing one fast crash loop from repeatedly winning by directory order.
        /// </summary>
        private static int CompareMinidumpsByAge(FileInfo left, FileInfo right)
        {
            var byAge = left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc);
            // Oldest first. For equal timestamps, a case-insensitive ordinal name comparison gives
            // a stable order.
            return byAge != 0 ? byAge : StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        }

        internal static Boolean IsSupportedMinidumpFileName(String name)
        {
            if (String.IsNullOrEmpty(name) || !name.EndsWith(StringTable.GetString(24018), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var processName = GetMinidumpProcessName(name);
            if (String.Equals(processName, Helpers.ApplicationDirectoryName + StringTable.GetString(24023), StringComparison.OrdinalIgnoreCase))
            {
                // Only the two process names built from the application directory name are
                // accepted, and each needs a positive PID in its file name.
                return ExtractPidFromDmpFilename(name) > 0;
            }

            return String.Equals(processName, Helpers.ApplicationDirectoryName + StringTable.GetString(24028), StringComparison.OrdinalIgnoreCase) &&
                   ExtractPidFromDmpFilename(name) > 0;
        }

        /// <summary>
        /// Extracts the process name from a .dmp crash dump file name: the dump extension and the
        /// last '.'-separated segment (the PID) are removed.
        /// </summary>
        internal static string GetMinidumpProcessName(string filename)
        {
            if (String.IsNullOrEmpty(filename) || !filename.EndsWith(StringTable.GetString(24004), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // "process.exe.20923.dmp" loses its extension to give "process.exe.20923", and the
            // text before the last '.' is "process.exe".
            var namePlusPid = filename.Substring(0, filename.Length - StringTable.GetString(24004).Length);
            var pidStart = namePlusPid.LastIndexOf('.');
            // A name with no '.' before the PID, or one starting with '.', has no process name and
            // gives null.
            if (pidStart <= 0)
            {
                return null;
            }

            return namePlusPid.Substring(0, pidStart);
        }

        private static String ConfiguredMinidumpDsn => ZalbevanSettings.Instance.Get(StringTable.GetString(24009), null, StringTable.GetString(24053))?.Trim();

        internal static String GetMinidumpEnvironment(Boolean isInternalBuild, Boolean isDebugBuild)
        {
            return isInternalBuild || isDebugBuild ? StringTable.GetString(23838) : StringTable.GetString(23827);
        }

        internal static String CreateMinidumpFileId(FileInfo file)
        {
            // The id combines name, length and last-write ticks, so a rewritten file with a new
            // size or timestamp gets a new id.
            return $"{file.Name}{StringTable.GetString(23812)}{file.Length.ToString(CultureInfo.InvariantCulture)}{StringTable.GetString(23812)}{file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)}";
        }

        internal static MinidumpRetryState LoadMinidumpRetryState()
        {
            // Missing or unparsable JSON, or JSON that deserializes to null, yields a fresh
            // default state.
            return JsonHelpers.TryDeserializeAnyObject<MinidumpRetryState>(ZalbevanSettings.Instance.Get(StringTable.GetString(23814), null, StringTable.GetString(23865)), out MinidumpRetryState state) && state != null ? state : new MinidumpRetryState();
        }

        internal static void SaveMinidumpRetryState(MinidumpRetryState state)
        {
            // A null state is saved as a default one, so the stored value always deserializes.
            ZalbevanSettings.Instance.Set(StringTable.GetString(23840), JsonHelpers.SerializeAnyObject(state ?? new MinidumpRetryState()), StringTable.GetString(23251));
        }

        private static void AdvanceMinidumpCheckpoint(DateTime fileLastWriteUtc, string fileName)
        {
            UpdateLastCheckTimestamp(StringTable.GetString(23258), fileLastWriteUtc);
            // A null file name is stored as an empty string.
            ZalbevanSettings.Instance.Set(StringTable.GetString(23283), fileName ?? String.Empty, StringTable.GetString(23188));
        }

        internal static (Int32 OperationalCounter, DateTime WindowStartedUtc) LoadDailyUploadCounter(DateTime utcNow)
        {
            var settings = ZalbevanSettings.Instance;
            var group = StringTable.GetString(23195);
            var startedRaw = settings.Get(StringTable.GetString(23170), null, group);
            Boolean hasWindowStart;
            DateTime windowStartedUtc;
            if (!String.IsNullOrEmpty(startedRaw) && DateTimeOffset.TryParseExact(startedRaw, StringTable.GetString(23201), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsedStart))
            {
                hasWindowStart = true;
                windowStartedUtc = parsedStart.UtcDateTime;
            }
            else
            {
                hasWindowStart = false;
                windowStartedUtc = utcNow;
            }

            var counter = settings.Get(StringTable.GetString(23203), 0, group);
            // A window resets once 20 hours have passed since it started, or when the stored start
            // lies in the future because the clock moved back. For example, a window started at
            // 08:00 UTC still counts at 03:59 the next day (19h59m) and resets at 04:00 (20h).
            if (utcNow - windowStartedUtc >= MinidumpUploadWindow || windowStartedUtc > utcNow)
            {
                counter = 0;
                windowStartedUtc = utcNow;
            }
            else if (hasWindowStart)
            {
                // A valid, still-open window is returned without writing settings, so the common
                // path costs no write.
                return (counter, windowStartedUtc);
            }

            // This is reached only for a new or reset window. A missing or unreadable start keeps
            // the stored counter but opens a window starting now, and that window is persisted so
            // later calls measure from the same start.
            SaveDailyUploadCounter(counter, windowStartedUtc);
            return (counter, windowStartedUtc);
        }

        internal static void SaveDailyUploadCounter(Int32 counter, DateTime windowStartedUtc)
        {
            var settings = ZalbevanSettings.Instance;
            var group = StringTable.GetString(23128);
            settings.Set(StringTable.GetString(23135), counter, group);
            settings.Set(StringTable.GetString(23156), windowStartedUtc.ToString(StringTable.GetString(23059), CultureInfo.InvariantCulture), group);
        }

        /// <summary>
        /// Records this process's launch release while resources are available. Native crash
        /// handlers run with limited state, so the minidump interceptor later resolves this
        /// bounded local history instead of querying the running process after a fault.
        /// </summary>
        private static void RecordCurrentProcessRelease()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    var historyDirectory = GetProcessHistoryDirectoryPath();
                    Directory.CreateDirectory(historyDirectory);
                    var record = new ProcessRecord
                    {
                        ProcessId = process.Id,
                        ProcessName = process.ProcessName,
                        StartedUtc = TruncateToSeconds(process.StartTime.ToUniversalTime()),
                        Release = StringTable.GetString(23061) + Helpers.ZalbevanSoftwareVersion
                    };
                    // Old history files are pruned before each new record is written, against the
                    // 30-day retention.
                    CleanupProcessHistory(historyDirectory, DateTime.UtcNow);
                    // The file name joins the PID and the start ticks, so a later process that
                    // reuses a PID gets its own file. The lookup enumerates files by PID prefix.
                    var path = Path.Combine(historyDirectory, $"{record.ProcessId}{StringTable.GetString(23066)}{record.StartedUtc.Ticks.ToString(CultureInfo.InvariantCulture)}{StringTable.GetString(23068)}");
                    if (!JsonHelpers.SerializeAnyObjectToFile(record, path))
                    {
                        Tracer.Warning(StringTable.GetString(23042));
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(StringTable.GetString(23042), e);
            }
        }

        private static string ResolveProcessRelease(CrashMetadata.CrashInfo dump, out Boolean usedInstalledRelease)
        {
            var installedRelease = StringTable.GetString(23511) + Helpers.ZalbevanSoftwareVersion;
            // The installed release is the default. The flag turns false only when a recorded
            // launch matched the dump.
            usedInstalledRelease = true;
            // A dump with no PID, or with a creation time before the year 2000, is treated as
            // carrying no usable creation time.
            if (dump == null || dump.ProcessId == 0 || dump.ProcessCreateTimestamp.Year < 2000)
            {
                return installedRelease;
            }

            try
            {
                var historyDirectory = GetProcessHistoryDirectoryPath();
                if (!Directory.Exists(historyDirectory))
                {
                    return installedRelease;
                }

                // Only history files whose names start with the dump's PID are read. Unreadable
                // records are skipped rather than failing the lookup.
                string resolved = ResolveProcessRelease(
                    Directory.EnumerateFiles(historyDirectory, $"{dump.ProcessId}{StringTable.GetString(23516)}")
                        .Select(ReadProcessReleaseRecord)
                        .Where(record => record != null),
                    dump.ProcessId,
                    dump.ProcessCreateTimestamp);
                if (!String.IsNullOrEmpty(resolved))
                {
                    usedInstalledRelease = false;
                    return resolved;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(StringTable.GetString(23492), e);
            }

            return installedRelease;
        }

        internal static string ResolveProcessRelease(IEnumerable<ProcessRecord> candidates, uint processId, DateTime dumpProcessCreationUtc)
        {
            if (candidates == null || processId == 0)
            {
                return null;
            }

            // Both sides are compared at whole-second precision, and the closest record within 2
            // seconds wins. For example, a record at 10:00:05 matches a dump creation time of
            // 10:00:06.700, which truncates to 10:00:06, a 1 s difference. A 3 s difference
            // matches nothing, and the caller falls back to the installed release.
            var dumpStart = TruncateToSeconds(dumpProcessCreationUtc.ToUniversalTime());
            // Breakpad's GetProcessCreationTime is read after the crash fault; Windows can
            // legitimately report a creation instant slightly after LP launch recording.
            const int toleranceSeconds = 2;
            return candidates
                .Where(candidate => candidate != null &&
                                    candidate.ProcessId == processId &&
                                    !String.IsNullOrEmpty(candidate.Release))
                .Select(candidate => new
                {
                    Record = candidate,
                    Difference = (candidate.StartedUtc.ToUniversalTime() - dumpStart).Duration()
                })
                .Where(candidate => candidate.Difference <= TimeSpan.FromSeconds(toleranceSeconds))
                .OrderBy(candidate => candidate.Difference)
                .Select(candidate => candidate.Record.Release)
                .FirstOrDefault();
        }

        private static ProcessRecord ReadProcessReleaseRecord(string path)
        {
            return JsonHelpers.TryDeserializeAnyObjectFromFile(path, out ProcessRecord record) ? record : null;
        }

        private static DateTime TruncateToSeconds(DateTime value)
        {
            // Sub-second ticks are dropped (12:00:05.987 becomes 12:00:05). The result is labelled
            // UTC whatever the input kind, so callers convert to UTC first.
            return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        }

        private static string GetProcessHistoryDirectoryPath()
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), StringTable.GetString(23468));
        }

        /// <summary>
        /// Launch record of a process: id, name, start time and release.
        /// </summary>
        internal sealed class ProcessRecord
        {
            /// <summary>
            /// Stored one JSON file per launch. StartedUtc is already truncated to whole seconds
            /// when written.
            /// </summary>
            public int ProcessId { get; set; }
            public string ProcessName { get; set; }
            public DateTime StartedUtc { get; set; }
            public string Release { get; set; }
        }

        internal sealed class MinidumpRetryState
        {
            /// <summary>
            /// Persisted as JSON in settings. A missing or unreadable value loads as a default
            /// instance with null ids and zero attempts.
            /// </summary>
            public String FileId { get; set; }
            public String EventId { get; set; }
            public Int32 Attempts { get; set; }
            public DateTime NextAttemptUtc { get; set; }
        }

        // Helper class to hold crash summary info
        internal class CrashSummary
        {
            public string ExceptionType { get; set; } // e.g. "EXC_BAD_ACCESS"
            public string Signal { get; set; }        // e.g. "SIGSEGV"
            public string Termination { get; set; }
            /// <summary>
            /// Optional text fields may be null. ReportCrashFile substitutes empty strings or
            /// "Unknown" for them.
            /// </summary>
            public int FaultingThread { get; set; }
            public string FaultingThreadName { get; set; }
            public string CrashModule { get; set; }    // e.g. "libsystem_c.dylib" or null
            public string CrashFunction { get; set; }
            public string TopFrames { get; set; }
        }
    }
}
