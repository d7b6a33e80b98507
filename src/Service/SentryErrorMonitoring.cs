/*
 * Collects errors, OS crash reports and Windows minidumps from this process and sends them to
 * Sentry, starting the SDK on the first capture. CaptureException, CaptureMessage and
 * CaptureFatalException all go through one per-event scope callback that applies tags, contexts,
 * file attachments and in-memory text attachments. The session, lifecycle, device, context and
 * breadcrumb helpers change the shared global scope and do nothing until initialization has
 * succeeded. The minidump pass reads a time checkpoint and a filename checkpoint from the Service
 * settings section and picks candidates within a startup time budget. It joins them by PID to
 * managed crash files, then saves upload counters, retry state and checkpoints back to settings,
 * while process release records written at startup let a later crash be matched to the release
 * that was running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Sentry;

namespace Zalbevan.Service
{
    public static partial class SentryErrorMonitoring
    {
        /// <summary>
        /// Holds the fields pulled from an .ips crash report by ParseIpsCrashSummaryFromText.
        /// ReportCrashFile turns them into the event message, the tags and the os_crash_report
        /// context. Any of the strings may be null.
        /// </summary>
        internal class IpsCrashSummary
        {
            public string ExceptionType { get; set; }

            public string Signal { get; set; }

            public string Termination { get; set; }

            /// <summary>
            /// Rendered as "N (name)" when FaultingThreadName is set, otherwise as the bare number.
            /// </summary>
            public int FaultingThread { get; set; }

            public string FaultingThreadName { get; set; }

            public string CrashModule { get; set; }

            public string CrashFunction { get; set; }

            /// <summary>
            /// Sent as a single string in the context; null becomes an empty string.
            /// </summary>
            public string TopFrames { get; set; }
        }

        /// <summary>
        /// Stored as JSON in the Service settings section. A missing or unreadable value loads as a
        /// fresh instance with null ids, zero attempts and a default NextAttemptUtc.
        /// </summary>
        internal sealed class MinidumpRetryState
        {
            public string FileId { get; set; }

            public string EventId { get; set; }

            public int Attempts { get; set; }

            public DateTime NextAttemptUtc { get; set; }
        }

        /// <summary>
        /// One record per process start. RecordCurrentProcessRelease writes it to a PID.ticks.json
        /// file, and ResolveProcessRelease reads it back to map a crashed PID and start time to its
        /// release string.
        /// </summary>
        internal sealed class ProcessReleaseRecord
        {
            public int ProcessId { get; set; }

            public string ProcessName { get; set; }

            /// <summary>
            /// Truncated to whole seconds before saving, so matching against a minidump's coarser
            /// create time stays within a small tolerance.
            /// </summary>
            public DateTime StartedUtc { get; set; }

            public string Release { get; set; }
        }

        #region Private Members

        private const string ZalbevanOdinSentryDsn = "<sentry-dsn>";

        /// <summary>
        /// Settings key for the last time crash reports were scanned; the value is a round-trip
        /// ("o") UTC timestamp read by GetLastCheckTimestamp.
        /// </summary>
        private const string LastCrashCheckTimestampKey = "LastOsCrashReportChecked";

        /// <summary>
        /// Key of the global scope context that UpdateGlobalScopeDeviceData replaces on every call.
        /// </summary>
        private const string GlobalScopeDeviceContextName = "Logi Devices";

        private const string GlobalScopeEnvironmentContextName = "Logi Information";

        /// <summary>
        /// Placed in the device context when there are no devices, so the context is present after
        /// every update.
        /// </summary>
        private const string NoDeviceConnectedStr = "None Connected";

        private const string IpsCrashReportType = "ips";

        private const string MinidumpCrashReportType = "minidump";

        private const int ReadBufferSize = 65536;

        /// <summary>
        /// Shared by every MinidumpUploader and created on first use. The infinite client timeout
        /// leaves time limits to the options.HttpTimeout value passed to the uploader.
        /// </summary>
        private static readonly Lazy<HttpClient> MinidumpHttpClient = new(() => new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        });

        public const string CategoryPlugin = "plugin";

        public const string CategoryProfile = "profile";

        public const string CategoryUi = "ui";

        public const string LogiPluginsContextKey = "Logi Plugins";

        public const string LogiProfileContextKey = "Logi Profile";

        /// <summary>
        /// Together with the next key, this holds how many minidump uploads happened in the current
        /// window and when that window began. LoadDailyUploadCounter resets both once the window is
        /// older than MinidumpUploadWindow.
        /// </summary>
        private const string MinidumpUploadsTodayCounterName = "MinidumpUploadsToday";

        private const string MinidumpUploadWindowStartedUtcCounterName = "MinidumpUploadWindowStartedUtc";

        private const string MinidumpDsnSettingName = "MinidumpDsn";

        private const string MinidumpRetryStateSettingName = "MinidumpRetryState";

        /// <summary>
        /// Name of the last minidump processed, passed to SelectMinidumpCandidates together with
        /// the time checkpoint. It is stored as an empty string when the checkpoint advances with
        /// no file.
        /// </summary>
        private const string LastOsCrashReportCheckedFileNameSettingName = "LastOsCrashReportCheckedFileName";

        /// <summary>
        /// Two hours; LoadDailyUploadCounter uses it as the length of the upload counter window.
        /// </summary>
        private static readonly TimeSpan MinidumpUploadWindow = TimeSpan.FromHours(2);

        private const string SentryProcessHistoryDirectoryName = "SentryProcessHistory";

        private static readonly TimeSpan ProcessHistoryRetention = TimeSpan.FromDays(45);

        /// <summary>
        /// Read by every public entry point. Those that call EnsureSentryIsInitialized check it
        /// again afterwards, because initialization can leave it false.
        /// </summary>
        private static bool _initialized = false;

        private static bool _shouldSendToSentry = false;

        /// <summary>
        /// Makes the IsSessionActive check and the start or end call in StartSession and EndSession
        /// one step across threads.
        /// </summary>
        private static readonly object _globalSessionLock = new();

        /// <summary>
        /// Trimmed so stray whitespace in the setting does not reach the endpoint; null when the
        /// setting is absent.
        /// </summary>
        private static string ConfiguredMinidumpDsn =>
            ZalbevanSettings.Instance.Get(MinidumpDsnSettingName, null, section: "Service")?.Trim();

        #endregion

        #region IPC

        /// <summary>
        /// Reports an exception at Fatal level, then blocks up to five seconds flushing so the
        /// event leaves before the process goes down. Tags start from plugin_id when pluginName is
        /// given, then error.context and error.type are set, and extraTags are applied last so a
        /// caller can override any of them. Every failure, including a null exception, is logged
        /// and swallowed, so this never throws on a crash path.
        /// </summary>
        public static void CaptureFatalException(
            Exception ex,
            string pluginName = null,
            Dictionary<string, string> extraTags = null,
            Dictionary<string, object> extraContexts = null,
            IReadOnlyList<string> fingerprint = null,
            List<string> attachmentFiles = null,
            bool isTerminal = false)
        {
            try
            {
                if (ex == null)
                {
                    Tracer.Error("CaptureFatalException called with null exception - ignoring");

                    return;
                }

                // Initialization is lazy; if it cannot complete, nothing is captured and no flush
                // happens.
                EnsureSentryIsInitialized();

                if (!_initialized)
                {
                    return;
                }

                // CreatePluginTags returns null for a null pluginName, so an empty dictionary is
                // used instead.
                var pluginTags = CreatePluginTags(pluginName) ?? new DictionaryNoCase<string>();

                pluginTags["error.context"] = "fatal";
                pluginTags["error.type"] = ex.GetType().Name;
                // Applied after the fixed tags, so an extra error.type entry replaces the
                // exception's type name.
                if (extraTags != null)
                {
                    foreach (var tag in extraTags)
                    {
                        pluginTags[tag.Key] = tag.Value;
                    }
                }

                // Mark terminal crashes as unhandled so Sentry groups them on a separate issue
                // via the SentryException.Mechanism business rule.
                if (isTerminal)
                {
                    MarkExceptionAsTerminalCrash(ex);
                }

                // Uses the common exception path, where the fingerprint is applied only when it
                // has entries.
                CaptureException(
                    exception: ex,
                    attachmentFiles: attachmentFiles,
                    level: SentryLevel.Fatal,
                    tags: pluginTags,
                    contexts: extraContexts,
                    fingerprint: fingerprint);

                // Flush to ensure the fatal event is transmitted before the host or plugin process exits.
                SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch(Exception e)
            {
                Tracer.Error(e, "Unexpected error in CaptureFatalException");
            }
        }

        /// <summary>
        /// Stamps the exception itself with a mechanism named after the AppDomain
        /// unhandled-exception event, marked unhandled. Callers must pass a non-null exception;
        /// CaptureFatalException checks for null before calling.
        /// </summary>
        internal static void MarkExceptionAsTerminalCrash(Exception exception)
        {
            exception.SetSentryMechanism(
                type: "AppDomain.CurrentDomain.UnhandledException",
                handled: false);
        }

        /// <summary>
        /// Builds a Sentry fingerprint for an unhandled exception escaping native dispatch.
        /// Used to keep all native-side or proxy-side marshaling failures grouped together,
        /// separate from managed code bugs. Callers can extend the returned list with
        /// additional path-identifying entries (e.g. GobalVariableDecode:"varName").
        /// </summary>
        public static List<string> BuildMarshalFingerprint(Exception ex)
        {
            // For example, an InvalidOperationException thrown from Foo.Bar gives [{{ default }},
            // InvalidOperationException, Foo.Bar]. A null exception gives [{{ default }},
            // Exception, no-method-in-stack].
            return new List<string>
            {
                "{{ default }}",
                ex?.GetType().Name ?? "Exception",
                GetThrowSiteSignature(ex) ?? "no-method-in-stack",
            };
        }

        /// <summary>
        /// Extracts a "DeclaringType.MethodName" signature for the immediate throw site.
        /// Prefers Exception.TargetSite (stable even when the exception was re-thrown by an
        /// outer handler); falls back to the first stack-trace frame with resolvable metadata.
        /// Returns null if neither source yields a method (e.g. exception never thrown).
        /// </summary>
        public static string GetThrowSiteSignature(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            // TargetSite is null for an exception that was created but never thrown, which falls
            // through to the stack walk.
            if (ex.TargetSite is MethodBase target)
            {
                return DescribeMethod(target.DeclaringType?.FullName, target.Name);
            }

            // Walks frames from the innermost outward and returns the first one whose method
            // resolves. File info is skipped because only the method is needed, and a never-thrown
            // exception has no frames and ends at null.
            var frames = new StackTrace(ex, fNeedFileInfo: false).GetFrames();
            if (frames != null)
            {
                for (var i = 0; i < frames.Length; i += 1)
                {
                    var method = frames[i].GetMethod();
                    if (method != null)
                    {
                        return DescribeMethod(method.DeclaringType?.FullName, method.Name);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Without a declaring type, only the bare method name is returned.
        /// </summary>
        private static string DescribeMethod(string declaringType, string methodName)
        {
            return declaringType != null ? $"{declaringType}.{methodName}" : methodName;
        }

        /// <summary>
        /// Blocks the caller up to five seconds while queued events are sent; errors are logged,
        /// never thrown.
        /// </summary>
        public static void Flush()
        {
            try
            {
                SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in Flush");
            }
        }

        /// <summary>
        /// Shuts the SDK down; any error is logged and swallowed.
        /// </summary>
        public static void Close()
        {
            try
            {
                SentrySdk.Close();
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in Close");
            }
        }

        #endregion

        #region Crash Reporting

        // Get timestamp of last crash report check
        internal static DateTime? GetLastCheckTimestamp(string settingName)
        {
            // Returns the stored Service-section timestamp in UTC. A missing or unparseable value
            // is replaced with the current time and null is returned, so the first run after that
            // reports nothing and only later runs see files newer than that moment.
            var timestamp = ZalbevanSettings.Instance.Get(settingName, null, section: "Service");

            // When the value doesn't exist in our settings, set it to now and return null
            if (String.IsNullOrEmpty(timestamp))
            {
                ZalbevanSettings.Instance.Set(
                    settingName,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    section: "Service");

                return null;
            }

            // The current format is the "o" round-trip string written by UpdateLastCheckTimestamp.
            // Any offset is applied, so a value stored with +02:00 comes back two hours earlier as
            // UTC.
            if (DateTimeOffset.TryParseExact(
                    timestamp,
                    format: "o",
                    formatProvider: CultureInfo.InvariantCulture,
                    styles: DateTimeStyles.RoundtripKind,
                    out var offsetTimestamp))
            {
                return offsetTimestamp.UtcDateTime;
            }

            // A space-separated value without a zone is still accepted and read as UTC. It is
            // returned as is and not rewritten in the round-trip form.
            if (DateTime.TryParseExact(
                timestamp,
                "yyyy-MM-dd HH:mm:ss.FFFFFFF",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var legacyTimestamp))
            {
                return legacyTimestamp;
            }

            // Handle invalid timestamp by resetting it
            ZalbevanSettings.Instance.Set(
                settingName,
                DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                section: "Service");

            return null;
        }
        /// <summary>
        /// Stamps the checkpoint with the current UTC time.
        /// </summary>
        private static void UpdateLastCheckTimestamp(string settingName)
        {
            UpdateLastCheckTimestamp(settingName, DateTime.UtcNow);
        }

        /// <summary>
        /// Always writes the round-trip form, which is the first format GetLastCheckTimestamp
        /// tries.
        /// </summary>
        private static void UpdateLastCheckTimestamp(string settingName, DateTime checkedAtUtc)
        {
            ZalbevanSettings.Instance.Set(
                settingName,
                checkedAtUtc.ToString("o", CultureInfo.InvariantCulture),
                section: "Service");
        }

        /// <summary>
        /// Sends one OS crash report file as a Fatal message with the file attached. For an .ips
        /// file that parses, type T, signal S, module M and function F give the message "T S in M
        /// -&gt; F", and signal, module and function also become tags. Any other file gets a
        /// generic message with only the app_version and error_code tags. Both paths carry a
        /// plugins context with the file name.
        /// </summary>
        private static void ReportCrashFile(
            string filePath,
            string appVersion,
            string crashType,
            int pluginCount,
            int profileCount)
        {
            // Shared by both paths; plugin_count holds both counts in one string, so 3 plugins and
            // 5 profiles become "3 / 5".
            var contexts = new Dictionary<string, object>
            {
                [LogiPluginsContextKey] = new Dictionary<string, object>
                {
                    ["plugin_count"] = $"{pluginCount} / {profileCount}",
                    ["file_name"] = Path.GetFileName(filePath),
                },
            };

            // .ips JSON crash reports — extract structured crash data
            if (filePath.EndsWith(".ips", StringComparison.OrdinalIgnoreCase))
            {
                // A read or parse failure returns null and falls to the attachment-only path below
                // instead of dropping the report.
                var ipsSummary = ParseIpsCrashSummary(filePath);
                if (ipsSummary != null)
                {
                    // A missing module reads "Unknown" and a missing function drops the arrow
                    // part. A null type or signal leaves an empty spot in the message.
                    var message = $"{ipsSummary.ExceptionType} {ipsSummary.Signal} in {ipsSummary.CrashModule ?? "Unknown"}" +
                                  (ipsSummary.CrashFunction != null ? $" -> {ipsSummary.CrashFunction}" : "");

                    // minidump_type is fixed to macOS here, since only .ips files reach this
                    // branch.
                    var tags = new Dictionary<string, string>
                    {
                        ["app_version"] = appVersion,
                        ["minidump_type"] = "macOS",
                    };

                    if (!string.IsNullOrEmpty(crashType))
                    {
                        // error_code carries the caller's crash type; the signal from the report
                        // goes separately into crash_type.
                        tags["error_code"] = crashType;
                    }

                    if (!string.IsNullOrEmpty(ipsSummary.Signal))
                    {
                        tags["crash_type"] = ipsSummary.Signal;
                    }

                    if (!string.IsNullOrEmpty(ipsSummary.CrashModule))
                    {
                        tags["crash_module"] = ipsSummary.CrashModule;
                    }

                    if (!string.IsNullOrEmpty(ipsSummary.CrashFunction))
                    {
                        tags["crash_function"] = ipsSummary.CrashFunction;
                    }

                    // Null summary fields become empty strings, so the context always has all five
                    // keys.
                    var ipsContexts = new Dictionary<string, object>
                    {
                        ["os_crash_report"] = new Dictionary<string, string>
                        {
                            ["exception_type"] = ipsSummary.ExceptionType ?? "",
                            ["signal"] = ipsSummary.Signal ?? "",
                            ["termination"] = ipsSummary.Termination ?? "",
                            ["faulting_thread"] = ipsSummary.FaultingThreadName != null
                                ? $"{ipsSummary.FaultingThread} ({ipsSummary.FaultingThreadName})"
                                : $"{ipsSummary.FaultingThread}",
                            ["top_frames"] = ipsSummary.TopFrames ?? "",
                        },
                    };

                    // Merges the shared plugins context in; its key differs from os_crash_report,
                    // so both contexts are sent.
                    foreach (var context in contexts)
                    {
                        ipsContexts[context.Key] = context.Value;
                    }

                    CaptureMessage(
                        message,
                        new List<string> { filePath },
                        SentryLevel.Fatal,
                        tags,
                        ipsContexts);

                    // Returns so that a parsed .ips is not also sent by the fallback below.
                    return;
                }
            }

            // Other or unreadable crash reports — attachment only
            var fallbackTags = new Dictionary<string, string>
            {
                ["app_version"] = appVersion,
            };

            if (!string.IsNullOrEmpty(crashType))
            {
                fallbackTags["error_code"] = crashType;
            }

            // The fallback still attaches the raw file, so an unparsed report keeps its content.
            CaptureMessage(
                "OS reported crash report",
                new List<string> { filePath },
                SentryLevel.Fatal,
                fallbackTags,
                contexts);
        }

        // Collect all managed crash event_ids written into the Zalbevan logs folder after the
        // given timestamp. Each event_id is keyed by PID, which the caller can join against
        // minidump file PIDs to correlate native and managed crashes. Bounded by time (and
        // optionally count/duration) so a noisy folder cannot stall startup.
        private static Dictionary<int, string> GetManagedCrashEvents(
            DateTime since,
            Stopwatch budgetStopwatch = null,
            TimeSpan? budget = null,
            int maxEvents = int.MaxValue)
        {
            var result = new Dictionary<int, string>();

            try
            {
                var crashReportFolder = Path.Combine(Tracer.GetLogFileDirectory(), "Crash Report");
                if (!Directory.Exists(crashReportFolder))
                {
                    return result;
                }

                var processed = 0;
                // The count check counts every file it enumerates, including those skipped as old
                // or unparseable, so maxEvents limits the work done rather than the number of
                // results.
                foreach (var jsonFile in Directory.EnumerateFiles(crashReportFolder, "*-sentry.dmp.*.json"))
                {
                    // The time budget applies only when both the stopwatch and the budget are
                    // supplied.
                    if (processed >= maxEvents
                        || (budgetStopwatch != null && budget != null && budgetStopwatch.Elapsed >= budget.Value))
                    {
                        Tracer.Trace($"Stopped managed crash filename scan after {processed} candidates " +
                            "to keep startup crash handling bounded");

                        break;
                    }

                    processed += 1;

                    // Files not newer than the checkpoint belong to earlier runs that were already
                    // handled.
                    if (new FileInfo(jsonFile).LastWriteTimeUtc <= since)
                    {
                        continue;
                    }

                    var parsed = ParseManagedCrashFilename(Path.GetFileNameWithoutExtension(jsonFile));
                    if (parsed == null)
                    {
                        continue;
                    }

                    // Keep first occurrence per pid
                    if (result.ContainsKey(parsed.Value.Pid))
                    {
                        continue;
                    }

                    result[parsed.Value.Pid] = parsed.Value.EventId;
                }
            }
            catch(Exception ex)
            {
                // An IO failure ends the scan, but the PIDs found so far are still returned.
                Tracer.Warning("Error scanning managed crash filenames", ex);
            }

            return result;
        }

        // Read managed crash filenames only for PIDs that already have local minidumps. This keeps
        // startup crash correlation bounded even when many historical Sentry JSON files exist.
        private static Dictionary<int, string> GetManagedCrashEventsForPids(
            DateTime since,
            IEnumerable<int> pids,
            Stopwatch budgetStopwatch,
            TimeSpan budget,
            out bool scanCompleted)
        {
            var result = new Dictionary<int, string>();
            // Starts true and is cleared only when the budget runs out or the scan throws. False
            // tells the caller the map may be missing PIDs.
            scanCompleted = true;

            try
            {
                var crashReportFolder = Path.Combine(Tracer.GetLogFileDirectory(), "Crash Report");
                if (!Directory.Exists(crashReportFolder))
                {
                    return result;
                }

                foreach (var pid in pids)
                {
                    // Enumerates only files whose names carry this PID, so the cost grows with the
                    // number of minidump PIDs rather than the folder size.
                    foreach (var jsonFile in Directory.EnumerateFiles(crashReportFolder, $"*-sentry.dmp.{pid}.*.json"))
                    {
                        // Checked for every file, so a long PID list can stop partway with a
                        // partial map.
                        if (budgetStopwatch.Elapsed >= budget)
                        {
                            scanCompleted = false;

                            return result;
                        }

                        if (new FileInfo(jsonFile).LastWriteTimeUtc <= since)
                        {
                            continue;
                        }

                        var parsed = ParseManagedCrashFilename(Path.GetFileNameWithoutExtension(jsonFile));
                        if (parsed == null)
                        {
                            continue;
                        }

                        // The first new-enough, parseable file wins for each PID; later files for
                        // the same PID are not read.
                        result[pid] = parsed.Value.EventId;

                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                Tracer.Warning("Error scanning managed crash filenames", ex);
                scanCompleted = false;
            }

            return result;
        }

        /// <summary>
        /// Looks for the first "dmp" segment followed by an integer. For example, "a.dmp.4321.abc"
        /// splits into [a, dmp, 4321, abc] and returns (4321, abc), while "a.dmp.4321" returns
        /// (4321, null). A "dmp" followed by a non-number is skipped and the search goes on.
        /// Returns null when no such pair exists, including when the last segment is dmp.
        /// </summary>
        internal static (int Pid, string EventId)? ParseManagedCrashFilename(string stem)
        {
            var parts = stem.Split('.');
            for (var i = 0; i < parts.Length - 1; i += 1)
            {
                if (parts[i] != "dmp")
                {
                    continue;
                }
                if (!int.TryParse(parts[i + 1], out var pid))
                {
                    continue;
                }

                var eventId = i + 2 < parts.Length ? parts[i + 2] : null;

                return (pid, eventId);
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the extension. Minidump names carry the PID in the file name, so only .ips
        /// reports are read from disk to get the PID from their header. Any other extension, a
        /// parse miss or an IO error yields 0.
        /// </summary>
        private static int ExtractPidFromCrashFile(string filePath)
        {
            try
            {
                var fileName = Path.GetFileName(filePath);

                if (fileName.EndsWith("-sentry.dmp", StringComparison.OrdinalIgnoreCase))
                {
                    return ExtractPidFromDmpFilename(fileName);
                }

                if (fileName.EndsWith(".ips", StringComparison.OrdinalIgnoreCase))
                {
                    var content = File.ReadAllText(filePath);

                    return ExtractPidFromIpsText(content);
                }
            }
            catch(Exception ex)
            {
                Tracer.Warning("Failed to extract PID from crash file: " + filePath, ex);
            }

            return 0;
        }

        // Minidump filenames end with the writing process PID before ".dmp"
        // (e.g. {process}.{PID}.dmp). Returns 0 if unparseable.
        internal static int ExtractPidFromDmpFilename(string fileName)
        {
            var parts = fileName.Split('.');
            // Needs at least name.PID.dmp. For example, "App.exe.4321.dmp" splits into four parts
            // and the second-to-last, 4321, is returned, while "crash.dmp" has only two parts and
            // gives 0.
            if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 2], out var pid))
            {
                return pid;
            }

            return 0;
        }

        // Crash reporter .ips files carry a top-level JSON header followed by the crash body. The header's
        // pid field lives on its own lines (" "pid" : 39848,") within the first few lines, so a bounded
        // line scan avoids parsing the whole (potentially large) body and sidesteps ParseIpsCrashSummaryFromText
        // which doesn't extract pid in its current form.
        internal static int ExtractPidFromIpsText(string content)
        {
            using var reader = new StringReader(content);
            // The first line is skipped, so a pid on that line is never seen.
            reader.ReadLine();
            // Scans at most 50 further lines. The first line starting with "pid" decides the
            // result, and a malformed value on that line returns 0 instead of searching on.
            for (var i = 0; i < 50; i += 1)
            {
                var line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }

                var trimmed = line.Trim();
                if (!trimmed.StartsWith("\"pid\"", StringComparison.Ordinal))
                {
                    continue;
                }

                var valueStart = trimmed.IndexOf(':');
                if (valueStart < 0)
                {
                    break;
                }

                // Takes the text after the colon and drops the trailing comma, so "pid" : 512,
                // gives 512.
                if (int.TryParse(trimmed.Substring(valueStart + 1).Trim().TrimEnd(','), out var pid))
                {
                    return pid;
                }

                break;
            }

            return 0;
        }

        /// <summary>
        /// Builds the tags for one minidump event. Booleans are lowercased "true"/"false", the
        /// exception code is eight uppercase hex digits (255 becomes 0x000000FF), and the file size
        /// is reduced to a bucket so the tag has few distinct values. error_code and crash_module
        /// are added only when present, and the module is lowercased so case variants group
        /// together.
        /// </summary>
        private static Dictionary<string, string> CreateMinidumpTags(
            string appVersion,
            string errorCode,
            long minidumpFileSize,
            MiniDumpMetadataReader.MiniDumpMetadata metadata,
            string architecture,
            bool isProfileAvailable)
        {
            var tags = new Dictionary<string, string>
            {
                ["app_version"] = appVersion,
                ["minidump_type"] = MinidumpCrashReportType,
                ["zalbevan_installed"] = Helpers.IsZalbevanApplicationInstalled().ToString().ToLowerInvariant(),
                ["options_plus_installed"] = Helpers.IsOptionsPlusApplicationInstalled().ToString().ToLowerInvariant(),
                ["minidump_size_bucket"] = GetMinidumpSizeBucket(minidumpFileSize),
                ["managed_exception"] = metadata.IsManagedException.ToString().ToLowerInvariant(),
                ["exception_code"] = $"0x{metadata.ExceptionCode:X8}",
                ["architecture"] = architecture,
                ["profile_available"] = isProfileAvailable.ToString().ToLowerInvariant(),
            };

            if (!string.IsNullOrEmpty(errorCode))
            {
                tags["error_code"] = errorCode;
            }

            if (!string.IsNullOrEmpty(metadata.FaultModule))
            {
                tags["crash_module"] = metadata.FaultModule.ToLowerInvariant();
            }

            return tags;
        }

        /// <summary>
        /// Maps a size to one of five ranges, with any negative size reported as unknown. Each
        /// bound is exclusive except the top one: exactly 512 KiB gives 512k-2m, and exactly 16 MiB
        /// still gives 2m-16m.
        /// </summary>
        internal static string GetMinidumpSizeBucket(long fileSizeBytes)
        {
            if (fileSizeBytes < 0)
            {
                return "unknown";
            }

            if (fileSizeBytes < 128 * 1024)
            {
                return "lt128k";
            }

            if (fileSizeBytes < 512 * 1024)
            {
                return "128k-512k";
            }

            if (fileSizeBytes < 2 * 1024 * 1024)
            {
                return "512k-2m";
            }

            if (fileSizeBytes <= 16 * 1024 * 1024)
            {
                return "2m-16m";
            }

            return "gt16m";
        }

        /// <summary>
        /// Off Windows this is the user's Library/Logs/DiagnosticReports folder; on Windows it is
        /// the CrashDumps folder under local application data.
        /// </summary>
        private static string GetCrashReportFolderPath()
        {
            if (!Helpers.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Logs",
                    "DiagnosticReports");
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
        }

#pragma warning disable S1066 // Collapsible if statement

        /// <summary>
        /// Reads the whole file and hands it to ParseIpsCrashSummaryFromText. Any read or parse
        /// exception is logged and yields null, which callers treat as unparseable.
        /// </summary>
        private static IpsCrashSummary ParseIpsCrashSummary(string filePath)
        {
            try
            {
                var content = File.ReadAllText(filePath);

                return ParseIpsCrashSummaryFromText(content);
            }
            catch (Exception ex)
            {
                Tracer.Warning("Failed to parse crash report file: " + filePath, ex);
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Starts false; its setter is private to this class.
        /// </summary>
        public static bool IsInternalBuild { get; private set; } = false;

        /// <summary>
        /// Returns null rather than an empty dictionary for a null name, so callers substitute
        /// their own.
        /// </summary>
        public static Dictionary<string, string> CreatePluginTags(string pluginName)
        {
            return pluginName == null ? null :
                new DictionaryNoCase<string> { ["plugin_id"] = pluginName };
        }

        /// <summary>
        /// Trimmed DiagnosticLogger setting, or null when it is unset.
        /// </summary>
        private static string DiagnosticLoggerFile => ZalbevanSettings.Instance
            .Get("DiagnosticLogger", null, section: "Service")?.Trim();

        #region Breadcrumbs and user sessions

        /// <summary>
        /// Starts a session only when none is active, so repeated calls start at most one. Before
        /// initialization it does nothing and does not start the SDK.
        /// </summary>
        public static void StartSession()
        {
            if (!_initialized)
            {
                return;
            }

            lock(_globalSessionLock)
            {
                try
                {
                    if (!SentrySdk.IsSessionActive)
                    {
                        SentrySdk.StartSession();
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error(e, $"Unexpected error in StartSession");
                }
            }
        }

        /// <summary>
        /// Ends an active session with status Exited. With no active session, or before
        /// initialization, it does nothing.
        /// </summary>
        public static void EndSession()
        {
            if (!_initialized)
            {
                return;
            }

            lock(_globalSessionLock)
            {
                try
                {
                    if (SentrySdk.IsSessionActive)
                    {
                        SentrySdk.EndSession(SessionEndStatus.Exited);
                    }
                }
                catch (Exception e)
                {
                    Tracer.Error(e, $"Unexpected error in EndSession");
                }
            }
        }

        /// <summary>
        /// Sets the tag on the global scope, so every later event carries the phase until it is set
        /// again.
        /// </summary>
        public static void SetLifecycleTag(LpsLifecycle phase)
        {
            if (!_initialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("lifecycle", LifecycleToString(phase));
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Unexpected error in SetLifecycleTag");
            }
        }

        /// <summary>
        /// Known phases map to snake_case strings; any other value falls back to its lowercased
        /// enum name.
        /// </summary>
        private static string LifecycleToString(LpsLifecycle phase) => phase switch
        {
            LpsLifecycle.Initializing => "initializing",
            LpsLifecycle.Running => "running",
            LpsLifecycle.ShuttingDown => "shutting_down",
            _ => phase.ToString().ToLowerInvariant(),
        };

        #endregion

        #region Init, global scope data, breadcrumbs and general capture

        /// <summary>
        /// Init runs again on each call until it succeeds. Callers must check _initialized
        /// afterwards, because Init can leave it false.
        /// </summary>
        private static void EnsureSentryIsInitialized()
        {
            if (_initialized)
            {
                return;
            }
            Init();
        }

        /// <summary>
        /// Replaces the device data on the global scope. The device tag joins the non-empty
        /// deviceType values with commas, so a mouse and a keyboard give "mouse,keyboard" and
        /// deviceCnt "2". deviceCnt counts every dictionary, even those with an empty type. Each
        /// dictionary needs a deviceType entry with a non-null value.
        /// </summary>
        public static void UpdateGlobalScopeDeviceData(IEnumerable<Dictionary<string, object>> devices)
        {
            EnsureSentryIsInitialized();

            if (!_initialized)
            {
                Tracer.Warning($"UpdateGlobalScopeDeviceData is not enabled currently.");
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    // Materialized once so the sequence is not walked twice; a null input stays
                    // null.
                    var myDevices = devices?.ToList();
                    var deviceCount = "0";

                    if (!GenericCollectionExtensions.IsNullOrEmpty(myDevices))
                    {
                        scope.SetTag("device",
                            String.Join(",", myDevices.Select(dev => dev["deviceType"].ToString())
                                .Where(str => !String.IsNullOrEmpty(str))));
                        deviceCount = myDevices.Count.ToString();
                    }
                    else
                    {
                        // With no devices the tag is removed rather than left over from an earlier
                        // update, and deviceCnt becomes "0".
                        scope.UnsetTag("device");
                    }

                    scope.SetTag("deviceCnt", deviceCount);
                    scope.Contexts[GlobalScopeDeviceContextName] = (myDevices != null && myDevices.Count != 0)
                        ? (object)new { value = myDevices }
                        : new { value = NoDeviceConnectedStr };
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in BeforeSend");
            }
        }

        /// <summary>
        /// data alternates keys and values, so ("id", "7", "mode", "x") becomes {id: 7, mode: x}.
        /// </summary>
        public static void AddBreadcrumb(string message, string category, params string[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Info, data);
        }

        public static void AddBreadcrumbWarning(string message, string category, params string[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Warning, data);
        }

        /// <summary>
        /// Drops breadcrumbs before initialization; unlike the capture methods, it never starts the
        /// SDK.
        /// </summary>
        private static void AddBreadcrumbInternal(string message, string category, BreadcrumbLevel level, string[] data)
        {
            if (!_initialized)
            {
                return;
            }

            try
            {
                SentrySdk.AddBreadcrumb(message: message, category: category, data: PairsToDict(data), level: level);
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in {category} breadcrumb");
            }
        }

        /// <summary>
        /// Returns null for no data. With an odd count a warning is logged and the last unpaired
        /// key is dropped, so five items give two pairs. A repeated key keeps its last value, and a
        /// null key throws inside the caller's try and is logged there.
        /// </summary>
        private static Dictionary<string,string> PairsToDict(string[] data)
        {
            if (data is null || data.Length == 0)
            {
                return null;
            }
            if (data.Length % 2 != 0)
            {
                Tracer.Warning($"Sentry breadcrumb data pairs is uneven: {data.Length}");
            }

            var dataDict = new Dictionary<string,string>();
            for(var i = 0; i + 1 < data.Length ; i += 2)
            {
                dataDict[data[i]] = data[i + 1];
            }

            return dataDict;
        }

        /// <summary>
        /// Sets or overwrites one named context on the global scope, so every later event includes
        /// it; does nothing before initialization.
        /// </summary>
        public static void UpdateContext(string key, object value)
        {
            if (!_initialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.Contexts[key] = value;
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error UpdateContext of {key}");
            }
        }

        /// <summary>
        /// Captures a message with a one-off scope whose callback applies level, tags, contexts,
        /// file attachments and text attachments to this event only. It starts the SDK if needed,
        /// and failures are logged and swallowed.
        /// </summary>
        public static void CaptureMessage(
            string message,
            List<string> attachmentFiles = null,
            SentryLevel level = SentryLevel.Error,
            Dictionary<string, string> tags = null,
            Dictionary<string, object> contexts = null,
            Dictionary<string, string> textAttachments = null)
        {
            try
            {
                EnsureSentryIsInitialized();

                if (!_initialized)
                {
                    return;
                }

                SentrySdk.CaptureMessage(
                    message,
                    scope =>
                    {
                        scope.Level = level;
                        AddTagsToScope(scope, tags);
                        AddContextsToScope(scope, contexts);
                        AddAttachmentsToScope(scope, attachmentFiles);
                        AddTextAttachmentsToScope(scope, textAttachments);
                    },
                    SentryLevel.Info);
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in CaptureMessage");
            }
        }

        /// <summary>
        /// Builds the event from the exception so Sentry gets its stack trace, then applies the
        /// same scope data as CaptureMessage plus an optional fingerprint. A null exception is
        /// routed to CaptureMessage, which drops the fingerprint.
        /// </summary>
        public static void CaptureException(
            Exception exception,
            string message = null,
            List<string> attachmentFiles = null,
            SentryLevel level = SentryLevel.Error,
            Dictionary<string, string> tags = null,
            Dictionary<string, object> contexts = null,
            IReadOnlyList<string> fingerprint = null,
            Dictionary<string, string> textAttachments = null)
        {
            try
            {
                EnsureSentryIsInitialized();

                if (!_initialized)
                {
                    return;
                }

                if (exception == null)
                {
                    // No exception object available; message-only path, no fingerprint support
                    CaptureMessage(message, attachmentFiles, level, tags, contexts, textAttachments);

                    return;
                }

                // Here the level is set on the event itself; the message path sets it on the scope
                // instead.
                var sentryEvent = new SentryEvent(exception)
                {
                    Level = level,
                };

                if (!string.IsNullOrEmpty(message))
                {
                    // The caller's message is added to the event next to the exception.
                    sentryEvent.Message = new SentryMessage { Formatted = message };
                }

                SentrySdk.CaptureEvent(sentryEvent, scope =>
                {
                    AddTagsToScope(scope, tags);
                    AddContextsToScope(scope, contexts);
                    AddAttachmentsToScope(scope, attachmentFiles);
                    AddTextAttachmentsToScope(scope, textAttachments);

                    // A null or empty fingerprint is ignored, so Sentry's default grouping
                    // applies.
                    if (fingerprint?.Count > 0)
                    {
                        scope.SetFingerprint(fingerprint);
                    }
                });
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Unexpected error in CaptureException");
            }
        }

        private static void AddTagsToScope(Scope scope, Dictionary<string, string> tags)
        {
            if (tags == null || tags.Count == 0)
            {
                return;
            }

            foreach (var tag in tags)
            {
                scope.SetTag(tag.Key, tag.Value);
            }
        }

        /// <summary>
        /// Values replace any context of the same name for this event only, including global ones
        /// such as the device context.
        /// </summary>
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

        /// <summary>
        /// Attaches each existing file by path and records which names succeeded or failed in an
        /// attachment_status context, so a missing file shows on the event. One bad file never
        /// stops the others or the capture.
        /// </summary>
        private static void AddAttachmentsToScope(Scope scope, List<string> attachmentFiles)
        {
            if (attachmentFiles == null || attachmentFiles.Count == 0)
            {
                return;
            }

            // Track successful and failed attachments for diagnostics
            var successfulAttachments = new List<string>();
            var failedAttachments = new List<string>();

            foreach (var file in attachmentFiles)
            {
                try
                {
                    // Validate file exists and is readable before attempting to add
                    if (IsValidAttachmentFile(file))
                    {
                        scope.AddAttachment(file);
                        successfulAttachments.Add(Path.GetFileName(file));
                    }
                    else
                    {
                        failedAttachments.Add(Path.GetFileName(file));
                    }
                }
                catch (IOException ioEx)
                {
                    // IO errors are common (file locked, disk full, etc.) - log but don't throw
                    Tracer.Error(ioEx, $"Failed to attach file to Sentry event (IO Error): {file}");
                    failedAttachments.Add(Path.GetFileName(file));
                }
                catch (Exception attachEx)
                {
                    // Other unexpected errors - log but don't let them stop the Sentry capture
                    Tracer.Error(attachEx, $"Unexpected error attaching file to Sentry event: {file}");
                    failedAttachments.Add(Path.GetFileName(file));
                }
            }

            // Add attachment status to scope context for diagnostic visibility
            if (successfulAttachments.Count > 0 || failedAttachments.Count > 0)
            {
                // Holds file names only, not full paths.
                scope.Contexts["attachment_status"] = new Dictionary<string, object>
                {
                    { "successful", successfulAttachments },
                    { "failed", failedAttachments }
                };
            }
        }

        /// <summary>
        /// Entries with an empty name or empty text are skipped. Each remaining value is sent as a
        /// UTF-8 plain-text attachment named by its key, such as "myplugin.log".
        /// </summary>
        private static void AddTextAttachmentsToScope(Scope scope, Dictionary<string, string> textAttachments)
        {
            if (textAttachments == null || textAttachments.Count == 0)
            {
                return;
            }

            foreach (var attachment in textAttachments)
            {
                if (string.IsNullOrEmpty(attachment.Key) || string.IsNullOrEmpty(attachment.Value))
                {
                    continue;
                }

                scope.AddAttachment(Encoding.UTF8.GetBytes(attachment.Value), attachment.Key, AttachmentType.Default, "text/plain");
            }
        }

        /// <summary>
        /// Validates that a file exists, is readable, and can be attached
        /// </summary>
        private static bool IsValidAttachmentFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // Check file exists
            if (!File.Exists(filePath))
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Plugin Installation Error Tracking

        /// <summary>
        /// Reports a plugin installation or update failure to Sentry with comprehensive context.
        /// A scrubbed tail of the plugin log is attached when available.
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
            // The scrubbed error message appears both in the event message and in the
            // error_message context field. The error code appears as a tag and in the context. The
            // plugin log tail is attached only when a plugin name was given and the tail is
            // non-empty.
            try
            {
                EnsureSentryIsInitialized();

                if (!_initialized)
                {
                    return;
                }

                // Scrubbed before use, so the event message and the context both carry the
                // scrubbed text.
                errorMessage = SentryScrubbedLog.Scrub(errorMessage);
                var message = $"Plugin {operation} failed: {errorMessage}";

                // Without a plugin name there is no log path, so no tail is read.
                var pluginLogTail = string.IsNullOrEmpty(pluginName)
                    ? null
                    : SentryScrubbedLog.ReadScrubbedTail(
                        PluginLogFile.GetLogFilePath(pluginName),
                        PluginLogFile.PluginLogSentryMaxLines);

                var textAttachments = !string.IsNullOrEmpty(pluginLogTail)
                    ? new Dictionary<string, string> { [$"{pluginName}.log"] = pluginLogTail }
                    : null;

                var tags = new DictionaryNoCase<string>
                {
                    ["operation"] = operation ?? string.Empty,
                    ["error_code"] = errorCode.ToString(),
                    ["plugin_name"] = pluginName ?? string.Empty,
                    ["plugin_package"] = packageName ?? string.Empty,
                    ["plugin_version"] = pluginVersion ?? string.Empty,
                };

                var contexts = new DictionaryNoCase<object>
                {
                    ["plugin_installation"] = new DictionaryNoCase<object>
                    {
                        ["operation"] = operation ?? string.Empty,
                        ["package_name"] = packageName ?? string.Empty,
                        ["plugin_name"] = pluginName ?? string.Empty,
                        ["plugin_version"] = pluginVersion ?? string.Empty,
                        ["error_code"] = errorCode.ToString(),
                        ["error_message"] = errorMessage ?? string.Empty,
                        ["exception_type"] = exception?.GetType()?.FullName ?? string.Empty,
                        ["exception_message"] = SentryScrubbedLog.Scrub(exception?.Message) ?? string.Empty,
                        ["plugin_log_attachment_included"] = textAttachments != null,
                    },
                };

                // Sent at Warning level; with a null exception, CaptureException turns it into a
                // message event.
                CaptureException(
                    exception,
                    message,
                    null,
                    SentryLevel.Warning,
                    textAttachments: textAttachments,
                    tags: tags,
                    contexts: contexts);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Failed to report plugin installation failure to Sentry");
            }
        }

        /// <summary>
        /// Reports a low-priority uninstall diagnostic.
        /// </summary>
        public static void ReportPluginUninstallDiagnostic(string pluginName, string message, Exception exception = null)
        {
            try
            {
                // Same tag pattern as CaptureFatalException; operation is always
                // uninstall_diagnostic.
                var tags = CreatePluginTags(pluginName) ?? new DictionaryNoCase<string>();
                tags["operation"] = "uninstall_diagnostic";

                // A null exception makes this a Warning message event carrying message.
                CaptureException(exception, message, null, SentryLevel.Warning, tags: tags);
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Failed to report plugin uninstall diagnostic to Sentry");
            }
        }

        #endregion

        #region Windows Minidumps

#pragma warning restore S1066 // Collapsible if statement

        /// <summary>
        /// Runs the startup minidump pass under one stopwatch budget. It reads the checkpoint,
        /// loads options and the upload counter, selects candidates newer than the checkpoint and
        /// looks up managed crash event ids for their PIDs. It then hands everything to
        /// ProcessMinidumpCandidates with callbacks that save counters, retry state and
        /// checkpoints. A run that finds no stored checkpoint only plants one and reports nothing.
        /// </summary>
        private static void CheckAndReportWindowsMinidumps()
        {
            var watch = Stopwatch.StartNew();

            var crashReportFolderPath = GetCrashReportFolderPath();
            // No crash folder means nothing to do, and the checkpoint is not touched.
            if (!Directory.Exists(crashReportFolderPath))
            {
                return;
            }

            var lastMinidumpCrashCheck = GetLastCheckTimestamp(LastCrashCheckTimestampKey);
            // Null means the checkpoint was just created or reset, so dumps older than now are not
            // reported.
            if (!lastMinidumpCrashCheck.HasValue)
            {
                return;
            }

            var options = UploadHelpers.UploadSettings.Load();

            var maxBudget = TimeSpan.FromSeconds(options.MaxStartupSeconds);

            // Loaded once with the current time. The window start is reused when saving, so
            // uploads in this pass stay in the same window.
            var (uploadsToday, uploadWindowStartedUtc) = LoadDailyUploadCounter(DateTime.UtcNow);

            var lastProcessedMinidumpFileName = ZalbevanSettings.Instance.Get(LastOsCrashReportCheckedFileNameSettingName, null, section: "Service");
            var minidumpCandidates = SelectMinidumpCandidates(crashReportFolderPath,
                options,
                lastMinidumpCrashCheck.Value,
                () => watch.Elapsed >= maxBudget,
                lastProcessedMinidumpFileName);
            // An empty list after the budget ran out leaves the checkpoint as is, so the next
            // startup looks again. An empty list within budget means nothing new, so the time
            // checkpoint moves to now and the filename checkpoint is cleared.
            if (minidumpCandidates.Count == 0)
            {
                if (watch.Elapsed >= maxBudget)
                {
                    Tracer.Trace("Skipped minidump upload on this startup to keep client bounded");

                    return;
                }

                AdvanceMinidumpCheckpoint(DateTime.UtcNow, null);

                return;
            }

            // Only positive, de-duplicated PIDs parsed from candidate names are searched, with the
            // same stopwatch, so correlation shares the startup budget.
            var managedCrashEventsPerPid = GetManagedCrashEventsForPids(
                lastMinidumpCrashCheck.Value,
                minidumpCandidates.Select(candidate => ExtractPidFromDmpFilename(candidate.Name))
                    .Where(pid => pid > 0).Distinct().ToList(),
                watch,
                maxBudget,
                out var managedEventScanCompleted);

            // The endpoint comes from the MinidumpDsn setting through CreateMinidumpEndpoint, and
            // every upload uses the shared, lazily created HttpClient.
            var uploader = new UploadHelpers.UploadClient(MinidumpHttpClient.Value, CreateMinidumpEndpoint(ConfiguredMinidumpDsn, nameof(CheckAndReportWindowsMinidumps)), options.HttpTimeout);
            // ProcessMinidumpCandidates does no settings or clock access itself. It receives
            // elapsed time, the current UTC time, the uploader, the starting count and savers for
            // the counter, retry state and checkpoint as callbacks.
            ProcessMinidumpCandidates(minidumpCandidates,
                options,
                managedCrashEventsPerPid,
                (candidateFile, report) => uploader.Upload(candidateFile, report),
                () => watch.Elapsed,
                uploadsToday,
                uploadCount => SaveDailyUploadCounter(uploadCount, uploadWindowStartedUtc),
                checkedAtUtc => UpdateLastCheckTimestamp(LastCrashCheckTimestampKey, checkedAtUtc),
                LoadMinidumpRetryState(),
                SaveMinidumpRetryState,
                () => DateTime.UtcNow,
                AdvanceMinidumpCheckpoint);
        }

        /// <summary>
        /// Orders oldest first. Files with the same write time sort by name ignoring case, so A.dmp
        /// comes before b.dmp.
        /// </summary>
        private static int CompareMinidumpsByAge(FileInfo left, FileInfo right)
        {
            var comparison = left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc);
            if (comparison != 0)
            {
                return comparison;
            }

            // File metadata timestamps are not a total order on every filesystem. Keep checkpoint processing
            // deterministic when files share a timestamp by using the filename as the final tie-breaker.
            return StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        }

        /// <summary>
        /// Accepts only dumps whose process name is this app's .exe or its _Plugin.dll and whose
        /// PID is positive. Dumps from other processes in the same folder are ignored.
        /// </summary>
        internal static bool IsSupportedMinidumpFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var processName = GetMinidumpProcessName(fileName);
            if (!string.Equals(processName, $"{Helpers.ApplicationDirectoryName}.exe", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(processName, $"{Helpers.ApplicationDirectoryName}_Plugin.dll", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return ExtractPidFromDmpFilename(fileName) > 0;
        }

        /// <summary>
        /// Strips .dmp and then the last dot segment, so "App.exe.4321.dmp" gives "App.exe". A name
        /// with no dot before .dmp, or one starting with a dot, gives null.
        /// </summary>
        internal static string GetMinidumpProcessName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var fileNameWithoutExtension = fileName.Substring(0, fileName.Length - ".dmp".Length);
            var lastSeparator = fileNameWithoutExtension.LastIndexOf('.');
            if (lastSeparator <= 0)
            {
                return null;
            }

            return fileNameWithoutExtension.Substring(0, lastSeparator);
        }

        /// <summary>
        /// Internal or debug builds report as Beta; all others as Production.
        /// </summary>
        internal static string GetMinidumpEnvironment(bool isInternalBuild, bool isDebugBuild)
        {
            return isInternalBuild || isDebugBuild ? "Beta" : "Production";
        }

        /// <summary>
        /// Identifies a dump as name:length:write-ticks. A file rewritten under the same name with
        /// a new size or write time gets a new id.
        /// </summary>
        internal static string CreateMinidumpFileId(FileInfo file)
        {
            return $"{file.Name}:{file.Length.ToString(CultureInfo.InvariantCulture)}:{file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// A missing, corrupt or JSON-null setting yields a fresh empty state instead of null, so
        /// callers need no null check.
        /// </summary>
        internal static MinidumpRetryState LoadMinidumpRetryState()
        {
            var json = ZalbevanSettings.Instance.Get(MinidumpRetryStateSettingName, null, section: "Service");
            if (!JsonHelpers.TryDeserializeAnyObject<MinidumpRetryState>(json, out var state) || state == null)
            {
                return new MinidumpRetryState();
            }

            return state;
        }

        /// <summary>
        /// A null state is saved as an empty one, which resets all stored fields.
        /// </summary>
        internal static void SaveMinidumpRetryState(MinidumpRetryState state)
        {
            ZalbevanSettings.Instance.Set(
                MinidumpRetryStateSettingName,
                JsonHelpers.SerializeAnyObject(state ?? new MinidumpRetryState()),
                section: "Service");
        }

        /// <summary>
        /// Moves both checkpoints together, the time and the last file name, storing null as an
        /// empty string.
        /// </summary>
        private static void AdvanceMinidumpCheckpoint(DateTime checkedAtUtc, string fileName)
        {
            UpdateLastCheckTimestamp(LastCrashCheckTimestampKey, checkedAtUtc);
            ZalbevanSettings.Instance.Set(
                LastOsCrashReportCheckedFileNameSettingName,
                fileName ?? string.Empty,
                section: "Service");
        }

        /// <summary>
        /// Returns the upload count and window start for the window containing referenceUtc. A
        /// window older than MinidumpUploadWindow, or one that starts in the future, restarts at
        /// referenceUtc with a count of zero. With the two-hour interval, a window begun 3 hours
        /// ago with 4 uploads returns (0, referenceUtc) and is saved. One begun 1 hour ago returns
        /// (4, its start) without writing.
        /// </summary>
        internal static (int UploadCount, DateTime WindowStartedUtc) LoadDailyUploadCounter(DateTime referenceUtc)
        {
            var settings = ZalbevanSettings.Instance;
            const string section = "Service";
            var windowStartedRaw = settings.Get(MinidumpUploadWindowStartedUtcCounterName, null, section);
            bool hasWindowStarted;
            DateTime uploadWindowStarted;
            if (!string.IsNullOrEmpty(windowStartedRaw) &&
                DateTimeOffset.TryParseExact(
                    windowStartedRaw,
                    "o",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var windowStartedOffset))
            {
                hasWindowStarted = true;
                uploadWindowStarted = windowStartedOffset.UtcDateTime;
            }
            else
            {
                hasWindowStarted = false;
                uploadWindowStarted = referenceUtc;
            }

            // A missing count reads as 0.
            var uploadsToday = settings.Get<int>(MinidumpUploadsTodayCounterName, 0, section);
            if (referenceUtc - uploadWindowStarted >= MinidumpUploadWindow || uploadWindowStarted > referenceUtc)
            {
                uploadWindowStarted = referenceUtc;
                uploadsToday = 0;
            }

            // Persist missing, expired, or future-dated windows.
            if (!hasWindowStarted || uploadWindowStarted == referenceUtc)
            {
                SaveDailyUploadCounter(uploadsToday, uploadWindowStarted);
            }

            return (uploadsToday, uploadWindowStarted);
        }

        /// <summary>
        /// Writes the count and the window start together, the start in the round-trip format that
        /// LoadDailyUploadCounter parses.
        /// </summary>
        internal static void SaveDailyUploadCounter(int uploadCount, DateTime windowStartedUtc)
        {
            var settings = ZalbevanSettings.Instance;
            const string section = "Service";
            settings.Set(MinidumpUploadsTodayCounterName, uploadCount, section: section);
            settings.Set(
                MinidumpUploadWindowStartedUtcCounterName,
                windowStartedUtc.ToString("o", CultureInfo.InvariantCulture),
                section: section);
        }

        /// <summary>
        /// Writes a PID.startTicks.json record for this process so a later minidump from it can be
        /// matched to this release. Old records are pruned first. Start time is truncated to whole
        /// seconds, so the ticks in the name are always a whole number of seconds. Failures only
        /// log a warning.
        /// </summary>
        private static void RecordCurrentProcessRelease()
        {
            try
            {
                // Disposed when the try block ends, which releases the process handle.
                using var process = Process.GetCurrentProcess();
                var record = new ProcessReleaseRecord
                {
                    ProcessId = process.Id,
                    ProcessName = process.ProcessName,
                    StartedUtc = TruncateToSeconds(process.StartTime.ToUniversalTime()),
                    Release = $"zalbevan@{Helpers.ZalbevanSoftwareVersion}",
                };

                var directory = GetProcessHistoryDirectoryPath();
                Directory.CreateDirectory(directory);
                CleanupProcessHistory(directory, DateTime.UtcNow);

                // The PID.ticks.json name lets ResolveProcessRelease list one PID's records with a
                // PID.*.json filter.
                var fileName = $"{record.ProcessId}.{record.StartedUtc.Ticks.ToString(CultureInfo.InvariantCulture)}.json";
                if (!JsonHelpers.SerializeAnyObjectToFile(record, Path.Combine(directory, fileName)))
                {
                    Tracer.Warning("Failed to persist current process release for Sentry minidumps.");
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Failed to persist current process release for Sentry minidumps.", ex);
            }
        }

        /// <summary>
        /// Returns the release of the crashed process, falling back to the current release.
        /// releaseCorrelationFailed stays true unless a history record matched. That includes
        /// missing metadata, a PID of 0, a create time that fails the year check, or a missing
        /// history folder.
        /// </summary>
        private static string ResolveProcessRelease(
            MiniDumpMetadataReader.MiniDumpMetadata metadata,
            out bool releaseCorrelationFailed)
        {
            var currentRelease = $"zalbevan@{Helpers.ZalbevanSoftwareVersion}";
            releaseCorrelationFailed = true;

            if (metadata == null || metadata.ProcessId == 0 || metadata.ProcessCreateTimestamp.Year < 2001)
            {
                return currentRelease;
            }

            try
            {
                var directory = GetProcessHistoryDirectoryPath();
                if (!Directory.Exists(directory))
                {
                    return currentRelease;
                }

                // Records are read lazily, and unreadable files are dropped by the null filter.
                var match = ResolveProcessRelease(
                    Directory.EnumerateFiles(directory, $"{metadata.ProcessId}.*.json")
                        .Select(ReadProcessReleaseRecord)
                        .Where(record => record != null),
                    metadata.ProcessId,
                    metadata.ProcessCreateTimestamp);

                if (!string.IsNullOrEmpty(match))
                {
                    releaseCorrelationFailed = false;

                    return match;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Failed to resolve minidump process release.", ex);
            }

            return currentRelease;
        }

        /// <summary>
        /// Picks the record with the same PID and a release set whose start is within two seconds
        /// of the crash's create time, closest first. A create time of 10:00:05.7 truncates to
        /// 10:00:05. Records at 10:00:04 and 10:00:08 differ by 1 s and 3 s, so the first wins.
        /// Returns null when none qualifies.
        /// </summary>
        internal static string ResolveProcessRelease(
            IEnumerable<ProcessReleaseRecord> records,
            uint processId,
            DateTime crashProcessCreateTimestamp)
        {
            if (records == null || processId == 0)
            {
                return null;
            }

            // Truncated like the stored start times so both sides compare at whole seconds.
            var crashTimeUtc = TruncateToSeconds(crashProcessCreateTimestamp.ToUniversalTime());

            // Minidump process CreationTime resolution is coarser than process-history start
            // timestamps, so accept a small range while still requiring an exact PID match.
            return records.Where(record => record != null && record.ProcessId == processId &&
                            !string.IsNullOrEmpty(record.Release))
                .Select(record => new
                {
                    Record = record,
                    Difference = (record.StartedUtc.ToUniversalTime() - crashTimeUtc).Duration(),
                })
                .Where(match => match.Difference <= TimeSpan.FromSeconds(2))
                .OrderBy(match => match.Difference)
                .Select(match => match.Record.Release)
                .FirstOrDefault();
        }

        private static ProcessReleaseRecord ReadProcessReleaseRecord(string filePath)
        {
            // An unreadable or malformed file becomes null instead of throwing.
            return JsonHelpers.TryDeserializeAnyObjectFromFile<ProcessReleaseRecord>(filePath, out var record)
                ? record
                : null;
        }

        /// <summary>
        /// Drops sub-second ticks, so 12:00:05.999 becomes 12:00:05. The result is stamped UTC
        /// whatever the input kind, so callers convert to UTC first.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime value)
        {
            return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        }

        private static string GetProcessHistoryDirectoryPath()
        {
            // Kept under the app data directory so records written by one run can be read by a
            // later one.
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), SentryProcessHistoryDirectoryName);
        }
        #endregion
    }
}
