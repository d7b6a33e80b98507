#nullable enable
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalbevan.Service;
using Sentry;

#endregion

namespace Zalbevan.Service
{
    public static partial class SentryErrorMonitoring
    {
        private const String SentryMinidumpEndpointKey = "ips";

        private const String SentryMinidumpEndpointValue = "minidump";

        /// <summary>
        /// This flag gates every reporting path. Until it is true, events, breadcrumbs and context
        /// updates are dropped.
        /// </summary>
        private static Boolean s_issSentryInitialized = false;

        private static Boolean s_osCrashReportPreviousSessionCheckCompleted =
            false; // Check whether we have performed an OS crash report dir check

        /// <summary>
        /// One lazily created HttpClient is shared by all minidump uploads.
        /// </summary>
        private static readonly Lazy<HttpClient> s_httpClient = new Lazy<HttpClient>(() => new HttpClient());

        private static Boolean s_isInternalBuild = false;

        private const String RegistryDsnValue = "https://PUBLIC_KEY@o0.ingest.sentry.io/PROJECT_ID";

        /// <summary>
        /// This is the settings key for the timestamp of the last scan of the OS crash report
        /// folder.
        /// </summary>
        private const String OsCrashFolderTimestampRegistryKey = "LastOsCrashReportChecked";
        private const String DevicesContextKey = "Logi Devices";
        private const String LogiDataContextKey = "Logi Information";
        private const String NoConnectedDevicesLabel = "None Connected";

        public const String CategoryUi = "ui";
        public const String CategoryProfile = "profile";
        public const String CategoryPlugin = "plugin";

        public const String LogiConnectionContextKey = "Logi Connection";
        public const String LogiProfileContextKey = "Logi Profile";
        public const String LogiPluginsContextKey = "Logi Plugins";

        #region Crash reporting

        public static void CaptureException(Exception ex, LpsErrorLevel level, String? pluginName = null, Dictionary<String, String>? extraTags = null, Dictionary<String, Object>? extraContexts = null, IReadOnlyList<String>? fingerprint = null)
        {
            try
            {
                if (ex is null)
                {
                    Tracer.Error("Unexpected error - no exception");
                    return;
                }

                // Initialization may fail and leave the flag false, so the event is dropped
                // without any trace of its own.
                SentryErrorMonitoring.EnsureSentryIsInitialized();
                if (!s_issSentryInitialized)
                {
                    return;
                }

                // Only Fatal is kept as Fatal; every other LpsErrorLevel is reported as Error.
                var sentryLevel = level == LpsErrorLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error;
                SentrySdk.CaptureException(ex, scope =>
                {
                    // Capture level
                    scope.Level = sentryLevel;

                    // Capture Logi Plugin name (if applicable)
                    if (pluginName is not null)
                    {
                        // This tag is set only when a plugin is named, so host-originated events
                        // carry no Source Plugin tag.
                        scope.SetTag("Source Plugin", pluginName);
                    }

                    // Capture exception type
                    scope.SetTag("Exception Type", ex.GetType().Name);

                    // Capture Logi Data
                    scope.SetTag("Connection Type", "n.a.");

                    // Extra tags are applied after the built-in ones, so a caller can override
                    // "Exception Type" or "Connection Type" by reusing the key.
                    if (extraTags is not null)
                    {
                        SentryErrorMonitoring.AddTagsToScope(scope, extraTags);
                    }

                    if (extraContexts is not null)
                    {
                        SentryErrorMonitoring.AddContextsToScope(scope, extraContexts);
                    }

                    // An empty fingerprint list is ignored, which leaves Sentry's default grouping
                    // in place.
                    if (fingerprint is not null && fingerprint.Count > 0)
                    {
                        scope.SetFingerprint(fingerprint);
                    }
                });

                // Ensure the event is sent immediately
                SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception clientEx)
            {
                // Failures in reporting are only traced and never rethrown, so a reporting problem
                // cannot turn into a second crash.
                Tracer.Error(clientEx, "Sentry - Tracer - HandleLpsException");
            }
        }

        /// <summary>
        /// Build a fingerprint for a marshalled (non-plugin-originated) managed exception
        /// reported by an external client (e.g. OptionsPlus) via LogiPluginReportCrash.
        /// The fingerprint lets Sentry group reports by exception kind + throw site rather
        /// than by stack trace / message (which embeds a varying function pointer).
        /// </summary>
        public static List<String> BuildMarshalFingerprint(Exception? ex)
        {
            // Keeping "{{ default }}" extends Sentry's own grouping instead of replacing it. For
            // example, an InvalidOperationException thrown in Foo.Bar gives ["{{ default }}",
            // "InvalidOperationException", "Foo.Bar"]. A null exception gives "undefined" and
            // "none".
            return new List<String>
            {
                "{{ default }}",
                ex?.GetType().Name ?? "undefined",
                GetThrowSiteSignature(ex) ?? "none"
            };
        }

        /// <summary>
        /// Return a stable "Type.Method" signature for where an exception was thrown,
        /// used as a fingerprint source for marshalled managed exceptions.
        /// </summary>
        public static String? GetThrowSiteSignature(Exception? ex)
        {
            if (ex is null)
            {
                return null;
            }

            // TargetSite is preferred because it names the method that threw. The stack walk below
            // is only used when TargetSite is unavailable.
            var targetSite = ex.TargetSite;
            if (targetSite is not null)
            {
                return DescribeMethod(targetSite.DeclaringType?.FullName, targetSite.Name);
            }

            var frames = new StackTrace(ex, false).GetFrames();
            if (frames is not null)
            {
                // The first frame that resolves to a method wins, which is the frame closest to
                // the throw.
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method is not null)
                    {
                        return DescribeMethod(method.DeclaringType?.FullName, method.Name);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A method without a declaring type is reported by its bare name, for example "Run"
        /// instead of "Ns.Type.Run".
        /// </summary>
        private static String DescribeMethod(String? declaringType, String methodName) => declaringType is null ? methodName : declaringType + "." + methodName;

        #endregion

        #region Telemetry reporting

        public static void Flush()
        {
            try
            {
                SentrySdk.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Performance - Flush");
            }
        }

        /// <summary>
        /// Gets the dateTime for the last check from the settings and returns a parsed nullable dateTime
        /// </summary>
        /// <returns>Null if the application has not yet checked for crash audits, else dateTime of last check</returns>
        private static DateTime? GetLastCheckTimestamp(String lastCheckedKey)
        {
            var lastCheckTimeStampString = ZalbevanSettings.Instance.Get(lastCheckedKey, null, "Sentry");
            if (string.IsNullOrEmpty(lastCheckTimeStampString))
            {
                // On the first run there is nothing to compare against, so now is stored as the
                // baseline and null tells the caller there is no previous check.
                ZalbevanSettings.Instance.Set(lastCheckedKey, DateTime.Now.ToString(Constants.TimestampFormat), "Sentry");
                return null;
            }
            // Normal parse
            if (DateTime.TryParseExact(lastCheckTimeStampString, Constants.TimestampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastCheckedTimestamp) ||
                DateTime.TryParse(lastCheckTimeStampString, out lastCheckedTimestamp))
            {
                return lastCheckedTimestamp;
            }

            // Parse attempt did not work, now trying to fix format by setting datetimestamp to now
            ZalbevanSettings.Instance.Set(lastCheckedKey, DateTime.Now.ToString(Constants.TimestampFormat), "Sentry");
            return null;
        }

        /// <summary>
        /// Updates "lastChecked" settings key to be the current date and time
        /// </summary>
        private static void UpdateLastCheckTimestamp(String lastCheckedKey)
        {
            ZalbevanSettings.Instance.Set(lastCheckedKey, DateTime.Now.ToString(Constants.TimestampBackupFormat), "Sentry");
        }

        private static void ReportCrashFile(String filePath, String crashMonitoringTag, String probablePluginProcessIdString, Int32 pid, Int32 targetProcessPid)
        {
            // This context is attached on every path below so the event always carries the PID
            // pair and the crash file name.
            var pidContext = new Dictionary<String, Object>
            {
                {
                    "Crash Process",
                    new Dictionary<String, Object>
                    {
                        {"Target PIDs", $"{pid},target:{targetProcessPid}"},
                        {"Marshalled crash file", Path.GetFileName(filePath)}
                    }
                }
            };

            // Legacy macOS plain-text ".ips" crash reports (non-minidump).
            // Only send context summaries that are already useful for grouping/debugging.
            if (filePath.EndsWith(".ips", StringComparison.OrdinalIgnoreCase))
            {
                // If the .ips summary cannot be parsed (null), control falls through to the
                // minidump check and then to the generic fallback, which attaches the raw file.
                var crashSummary = SentryErrorMonitoring.ParseIpsCrashSummary(filePath);

                if (crashSummary is not null)
                {
                    // Example: ExceptionType "EXC_BAD_ACCESS", Signal "SIGSEGV", module "libfoo",
                    // function "bar" give "EXC_BAD_ACCESS/SIGSEGV in libfoo::bar". A missing
                    // module shows as "unknown", and a missing function drops the "::" part.
                    String crashSummaryMessage = $"{crashSummary.ExceptionType}/{crashSummary.Signal} in {crashSummary.CrashModule ?? "unknown"}" + (crashSummary.CrashFunction is not null ? "::" + crashSummary.CrashFunction : "");

                    var minidumpTags = new Dictionary<String, String>
                    {
                        { "Crash Dump", crashMonitoringTag },
                        { "Crash Type", "native" },
                    };
                    if (!String.IsNullOrEmpty(probablePluginProcessIdString))
                    {
                        minidumpTags["Plugin PID"] = probablePluginProcessIdString;
                    }
                    if (!String.IsNullOrEmpty(crashSummary.Signal))
                    {
                        minidumpTags["Signal"] = crashSummary.Signal;
                    }
                    if (!String.IsNullOrEmpty(crashSummary.CrashModule))
                    {
                        minidumpTags["Crash Module"] = crashSummary.CrashModule;
                    }
                    if (!String.IsNullOrEmpty(crashSummary.CrashFunction))
                    {
                        minidumpTags["Crash Function"] = crashSummary.CrashFunction;
                    }

                    var crashDetailsContext = new Dictionary<String, Object>
                    {
                        {
                            "Crash Details",
                            new Dictionary<String, String>
                            {
                                {"Exception Type", crashSummary.ExceptionType ?? ""},
                                {"Signal", crashSummary.Signal ?? ""},
                                {"Termination", crashSummary.Termination ?? ""},
                                {"Faulting Thread", crashSummary.FaultingThreadName != null
                                    ? $"{crashSummary.FaultingThread} ({crashSummary.FaultingThreadName})"
                                    : crashSummary.FaultingThread.ToString()},
                                {"Top Frames", crashSummary.TopFrames ?? ""}
                            }
                        }
                    };

                    // Merge PID context into crash details
                    foreach (var kvp in pidContext)
                    {
                        // A key that exists in both dictionaries takes the PID context value.
                        crashDetailsContext[kvp.Key] = kvp.Value;
                    }

                    CaptureMessage(crashSummaryMessage, [filePath], SentryLevel.Fatal, minidumpTags, crashDetailsContext);
                    return;
                }
            }

            // This is a plain suffix match on "minidump" with no dot, so any file name ending in
            // that word goes to the HTTP upload path instead of the SDK.
            if (filePath.EndsWith(SentryMinidumpEndpointValue, StringComparison.OrdinalIgnoreCase))
            {
                SentryErrorMonitoring.UploadMinidump(filePath, crashMonitoringTag,
                    probablePluginProcessIdString);
                return;
            }

            // Fallback for any unexpected file type - send as message with form data
            var baseTags = new Dictionary<String, String>
            {
                { "Crash Dump", crashMonitoringTag }
            };
            if (!string.IsNullOrEmpty(probablePluginProcessIdString))
            {
                baseTags["Plugin PID"] = probablePluginProcessIdString;
            }
            // Files that are neither a parsed .ips nor a minidump are still reported as a Fatal
            // "CRASH" message with the file attached.
            CaptureMessage("CRASH", [filePath], SentryLevel.Fatal, baseTags, pidContext);
        }

        /// <summary>
        /// Upload a minidump to Sentry with simple attachment and basic context
        /// </summary>
        /// <param name="filePath">Path to the minidump file</param>
        /// <param name="attachmentName">Crash dump tag value for the event</param>
        /// <param name="pluginProcId">Optional PID of the crashing plugin</param>
        private static void UploadMinidump(String filePath,
            String? attachmentName = "native",
            String? pluginProcId = null)
        {
            try
            {
                var dsn = SentryErrorMonitoring.RegistryDsnValue;
                if (String.IsNullOrEmpty(dsn))
                {
                    Tracer.Warning("No Sentry DSN configured, skipping upload");
                    return;
                }

                // Parse DSN into minidump URL
                var dsnUri = new Uri(dsn);
                var host = dsnUri.Host;
                var projectId = dsnUri.AbsolutePath.TrimStart('/');
                var key = dsnUri.UserInfo;

                var minidumpUrl =
                    $"https://{host}/api/{projectId}/minidump/?sentry_key={key}";

                // Create multipart form data
                using var form = new MultipartFormDataContent();

                // Add minidump file
                var bytes = File.ReadAllBytes(filePath);
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The minidump endpoint expects the file under the form field name
                // "upload_file_minidump".
                form.Add(fileContent, "upload_file_minidump", Path.GetFileName(filePath));

                // Add Logi context for debugging
                var logiContext = new Dictionary<String, Object>
                {
                    ["logi_id"] = "v" + Helpers.ZalbevanSoftwareVersion
                };
                logiContext["logi_channel"] = SentryErrorMonitoring.IsInternalBuild ? "internal" : "release";
                logiContext["logi_platform"] = "csharp";
                logiContext["tags"] = SentryErrorMonitoring.CreateMinidumpTags(attachmentName, pluginProcId);

                // Add attachment metadata
                logiContext["attachments"] = new Dictionary<String, Object>
                {
                    ["logi_file_metadata"] = new Dictionary<String, String> { ["filename"] = Path.GetFileName(filePath) }
                };

                // HostId is used unless it equals the "None Connected" label; in that case the
                // session id identifies the user.
                logiContext["user"] = new Dictionary<String, String>
                {
                    {
                        "id", LpsSession.HostId != NoConnectedDevicesLabel ? LpsSession.HostId : LpsSession.SessionId
                    },
                };

                // Serialize and add logi_struct as part of the envelope
                var jsonToSend = JsonHelpers.SerializeAnyObject(logiContext);
                // The extra metadata goes in a separate "logi_struct" form field as JSON next to
                // the dump.
                form.Add(new StringContent(jsonToSend), "logi_struct");

                Tracer.Trace(
                    $"Performing minidump POST with {Path.GetFileName(filePath)} and payload {jsonToSend}");
                // This blocks synchronously on the async POST, so the calling thread waits for the
                // whole upload.
                var response = SentryErrorMonitoring.s_httpClient.Value
                    .PostAsync(minidumpUrl, form).GetAwaiter().GetResult();
                // The response body is read on both outcomes so that it can be traced with the
                // status.
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    Tracer.Warning(
                        $"Minidump upload POST failed with status code {response.StatusCode} for {Path.GetFileName(filePath)} and response: {content}");
                }
                else
                {
                    Tracer.Trace("Minidump upload succeeded for " + Path.GetFileName(filePath) + " and response: " + content);
                }
            }
            catch (Exception ex)
            {
                // Upload failures, including a malformed DSN or an unreadable file, are only
                // logged as warnings.
                Tracer.Warning($"Failed to upload minidump {Path.GetFileName(filePath)}", ex);
            }
        }

        /// <summary>
        /// Get managed crash monitoring events written after the given time.
        /// Collects the timestamp for each unique PID.
        /// </summary>
        /// <param name="filterOutBeforeDateTime">Standard DateTime to filter files before</param>
        /// <returns>Dict where keys are pid for each file, and value is the timestamp parsed from the filename</returns>
        private static Dictionary<Int32, String> GetManagedCrashEvents(DateTime filterOutBeforeDateTime)
        {
            var managedCrashRawFilenames =
                new Dictionary<Int32, String>(); // Holds PID as key and timestamp as string
            try
            {
                // Only the "Probable_Crashes" folder under the log directory is scanned. If it is
                // missing, the result is an empty dictionary.
                var crashLogDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "Probable_Crashes");
                if (!Directory.Exists(crashLogDirectory)) return managedCrashRawFilenames;
                // Only names starting with "crash_" match, so heartbeat (.hb) files in the same
                // folder are excluded.
                var crashFiles = Directory.GetFiles(crashLogDirectory, "crash_*"); // filters out .hb files
                // Files are filtered by last write time, not by the timestamp in their name.
                var recentCrashFiles = crashFiles.Where(f => new FileInfo(f).LastWriteTime > filterOutBeforeDateTime);
                foreach (var fullCrashFilePath in recentCrashFiles)
                {
                    var filenameWithoutExtension = Path.GetFileNameWithoutExtension(fullCrashFilePath);
                    var crashData = SentryErrorMonitoring.ParseManagedCrashFilename(filenameWithoutExtension);
                    if (crashData == null)
                    {
                        continue;
                    }

                    // Skip duplicates (e.g. crash_plugin + crash_service with same PID)
                    if (managedCrashRawFilenames.ContainsKey(crashData.Value.pid)) continue;

                    managedCrashRawFilenames[crashData.Value.pid] = crashData.Value.ts;
                }
            }
            catch (Exception ex)
            {
                // On any error the entries collected so far are still returned.
                Tracer.Warning("Error getting managed crash monitoring events", ex);
            }

            return managedCrashRawFilenames;
        }

        /// <summary>
        /// Parse a managed crash filename into its PID and timestamp
        /// </summary>
        internal static (Int32 pid, String ts)? ParseManagedCrashFilename(String filenameWithoutExtension)
        {
            // Example: "crash_service.pid.4321.1700" gives (4321, "1700"). When "pid" is followed
            // only by the number, the timestamp is null.
            var parts = filenameWithoutExtension.Split('.');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] != "pid") continue; // Find "pid" as marker
                // A "pid" marker that is not followed by an integer is skipped, and the search
                // continues with later parts.
                if (!Int32.TryParse(parts[i + 1], out var pid)) continue; // Parse pid

                var ts = i + 2 < parts.Length ? parts[i + 2] : null; // Parse timestamp
                return (pid, ts);

            }
            // Null means no "pid.<int>" pair exists; the caller skips such files.
            return null;
        }

        /// <summary>
        /// Extract PID from a crash file
        /// </summary>
        /// <param name="filePath">Path to .dmp or .ips file</param>
        /// <returns>PID as int, or 0 if not found</returns>
        private static Int32 ExtractPidFromCrashFile(String filePath)
        {
            try
            {
                var filename = Path.GetFileName(filePath);

                // Pattern 1: electron_service_PID_timestamp.dmp
                if (filename.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                {
                    return ExtractPidFromDmpFilename(filename);
                }

                if (filename.EndsWith(".ips", StringComparison.OrdinalIgnoreCase))
                {
                    var content = File.ReadAllText(filePath);

                    return ExtractPidFromIpsText(content);
                }

            }
            catch (Exception ex)
            {
                Tracer.Warning(
                    $"Failed to extract PID from crash file {filePath}", ex);
            }

            // Zero is the "not found" value for unknown extensions, parse failures and read
            // errors.
            return 0;
        }

        internal static Int32 ExtractPidFromDmpFilename(String filename)
        {
            // The PID is the next-to-last underscore segment. Example: "a_b_1234_99.dmp" gives
            // 1234. Fewer than three segments gives 0.
            var dmpParts = filename.Split('_');
            if (dmpParts.Length >= 3)
            {
                if (Int32.TryParse(dmpParts[dmpParts.Length - 2], out Int32 parsedPid))
                {
                    return parsedPid;
                }
            }

            return 0;
        }

        internal static Int32 ExtractPidFromIpsText(String fileContents)
        {
            using (StringReader reader = new StringReader(fileContents))
            {
                // The first line is skipped as metadata, and then at most 38 further lines are
                // searched.
                reader.ReadLine(); // metadata
                for (Int32 i = 0; i < 38; i++)
                {
                    String? currContentLine = reader.ReadLine();
                    if (currContentLine == null)
                    {
                        break;
                    }

                    String line = currContentLine.Trim();
                    // The search stops at the first "Process:" line, whether or not its
                    // number parses.
                    if (!line.StartsWith("Process:", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Int32 openingBracketIdx = line.LastIndexOf('[');
                    if (openingBracketIdx >= 0)
                    {
                        // Text from the last '[' onward, with the trailing ']' removed, is
                        // parsed. Example: "Process: X [1234]" gives 1234. A non-numeric value
                        // gives 0.
                        String intRepresentingString =
                            line.Substring(openingBracketIdx + 1).Trim().TrimEnd(']').Trim();
                        if (Int32.TryParse(intRepresentingString, out Int32 valueInBrackets))
                        {
                            return valueInBrackets;
                        }
                    }

                    break;
                }
            }

            return 0;
        }
        // Utility functions for error handling 

        /// <summary>
        /// Create marshalled minidump tags with available runtime context.
        /// Used for tags in marshalled minidump reports
        /// </summary>
        private static Dictionary<String, String> CreateMinidumpTags(String? attachmentName, String? pluginProcId)
        {
            // These tags travel inside logi_struct, not through the SDK scope, so the scope tags
            // are not applied to uploaded minidumps.
            var tags = new Dictionary<String, String>
            {
                {
                    "Crash Dump", attachmentName!
                },
                {
                    "Crash Data", "Marshalled Minidump"
                },
                {
                    "LogiOptionsPlus", Helpers.IsZalbevanApplicationInstalled().ToString().ToLowerInvariant()
                },
                {
                    "OptionsPlus", Helpers.IsOptionsPlusApplicationInstalled().ToString().ToLowerInvariant()
                },
            };
            
            // The plugin PID tag is added only when a non-empty value was given.
            if (!string.IsNullOrEmpty(pluginProcId))
            {
                tags["Crashing Plugin PID"] = pluginProcId;
            }

            return tags;
        }

        private static String GetCrashReportFolderPath()
        {
            // Every non-Windows platform is treated as macOS and uses
            // ~/Library/Logs/DiagnosticReports.
            if (!Helpers.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library",
                    "Logs",
                    "DiagnosticReports");
            }

            // On Windows, dumps are looked for in %LOCALAPPDATA%\CrashDumps.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"CrashDumps");
        }

        /// <summary>
        /// This holds the fields extracted from a .ips report. Any string field may be null when
        /// its section was not found.
        /// </summary>
        internal class CrashSummaryResult
        {
            public String? ExceptionType { get; set; }
            public String? Signal { get; set; }
            public String? Termination { get; set; }
            public Int32 FaultingThread { get; set; }
            public String? FaultingThreadName { get; set; }
            public String? CrashModule { get; set; }
            public String? CrashFunction { get; set; }
            public String? TopFrames { get; set; }
        }
        
        /// <summary>
        /// Parses a macOS .ips crash report for the fields worth attaching to a Sentry issue.
        /// Only called for files that aren't minidumps, so a bad read or a file with no
        /// recognizable sections just returns null and the caller falls back to a bare attachment.
        /// </summary>
        private static SentryErrorMonitoring.CrashSummaryResult? ParseIpsCrashSummary(String filePath)
        {
            try
            {
                var contents = File.ReadAllText(filePath);
                return ParseIpsCrashSummaryFromText(contents);
            }
            catch (Exception ex)
            {
                // A read or parse error returns null, which sends the caller to its non-summary
                // path.
                Tracer.Warning("Failed to parse crash report " + filePath, ex);
                return null;
            }
        }

        #endregion

        #region API

        /// <summary>
        /// Flag to determine internal builds. Builds with debug enabled are also considered internal.
        /// </summary>
        public static Boolean IsInternalBuild
        {
            get => s_isInternalBuild;
            private set => s_isInternalBuild = value;
        }

        /// <summary>
        /// Read LastDiagnosticFilePath from ZalbevanSettings.json. This value will indicate the user wants us to write a diagnostics file to to the 
        /// location where LastDiagnosticFilePath points to. If the value pts at an existing file, this file will get overwritten (possibly
        /// causing a lock if another instance of Zalbevan Service is already capturing exceptions and writing to the same file)
        /// </summary>
        private static String? DiagnosticLoggerFile => ZalbevanSettings.Instance.Get("LastDiagnosticFilePath", null, "Sentry")?.Trim();

        /// <summary>
        /// Set lifecycle phase tag
        /// </summary>
        public static void SetLifecycleTag(LpsLifecycle phase)
        {
            // Unlike the capture methods, this does not initialize the SDK, so calls made before
            // initialization are dropped.
            if (!s_issSentryInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("Lifecycle", SentryErrorMonitoring.LifecycleToString(phase));
                });
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Tracer - SetLifecycleTag");
            }
        }

        /// <summary>
        /// Phases without an explicit mapping fall back to their lower-cased enum name.
        /// </summary>
        private static String LifecycleToString(LpsLifecycle phase) => phase switch
        {
            LpsLifecycle.Initializing => "initializing",
            LpsLifecycle.Running => "normal-running",
            LpsLifecycle.ShuttingDown => "termination",
            _ => phase.ToString().ToLowerInvariant()
        };

        private static void EnsureSentryIsInitialized()
        {
            if (!s_issSentryInitialized)
            {
                Init();
            }
        }

        /// <summary>
        /// Update device data that will be sent as context with all future events
        /// </summary>
        public static void UpdateGlobalScopeDeviceData(IEnumerable<Dictionary<String, Object>> devices)
        {
            SentryErrorMonitoring.EnsureSentryIsInitialized();

            if (!s_issSentryInitialized)
            {
                Tracer.Warning("No initialized sentry global scopes");
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    var connectionState = "disconnected";
                    var deviceList = devices?.ToList();
                    
                    if (deviceList is not null && !deviceList.IsNullOrEmpty())
                    {
                        // Devices whose Name is empty are left out of the joined names, but they
                        // still count toward the connection state.
                        var names = string.Join(", ", deviceList.Select(device => device["Name"].ToString()).Where(name => !String.IsNullOrEmpty(name)));
                        // "Connection State" holds the device count as text, for example "3" for
                        // three devices, or "disconnected" when the list is null or empty.
                        connectionState = deviceList.Count.ToString();
                        scope.SetTag("Connected Device Names", names);
                    }
                    else
                    {
                        // The tag is removed so names from an earlier update do not linger on
                        // later events.
                        scope.UnsetTag("Connected Device Names");
                    }

                    scope.SetTag("Connection State", connectionState);

                    // The scope context under "Logi Devices" is replaced on each call, and it
                    // holds the label string when no devices are connected.
                    scope.Contexts["Logi Devices"] = deviceList is not null && deviceList.Count != 0
                        ? new Context<List<Dictionary<String, Object>>>(deviceList)
                        : new Context<String>(NoConnectedDevicesLabel);
                });
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Tracer - UpdateGlobalScopeDeviceData");
            }
        }

        #endregion

        #region Performance Tracing

        // Simple Breadcrumb approach that takes line breadcrumbs noting what has happened
        /// <summary>
        /// Records an information-level breadcrumb. This is the default for all
        /// normal activity: device/plugin lifecycle events, discovery milestones,
        /// connection state changes, action executions, etc.
        /// </summary>
        public static void AddBreadcrumb(String message, String category, params String[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Info, data);
        }

        /// <summary>
        /// Records a warning-level breadcrumb. Reserved for conditions that deviate
        /// from normal flow but the code handled and recovered from without throwing —
        /// e.g. operation timeouts, retry attempts, recoverable reconnection behavior.
        /// </summary>
        public static void AddBreadcrumbWarning(String message, String category, params String[] data)
        {
            AddBreadcrumbInternal(message, category, BreadcrumbLevel.Warning, data);
        }

        private static void AddBreadcrumbInternal(String message, String category, BreadcrumbLevel level,
            String[] data)
        {
            // Breadcrumbs recorded before initialization are discarded; this method does not
            // initialize the SDK.
            if (!s_issSentryInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.AddBreadcrumb(message, category, null, PairsToDict(data), level);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Tracer - AddBreadcrumb (" + category + ")");
            }
        }

        private static Dictionary<String, String>? PairsToDict(String[]? data)
        {
            if (data is null || data.Length == 0)
            {
                // Null, rather than an empty dictionary, keeps empty data off the breadcrumb.
                return null; // don't attach an empty dict
            }

            // With an odd length, the unpaired last item is logged and ignored.
            if (data.Length % 2 != 0)
            {
                Tracer.Warning(
                    $"Breadcrumb data has odd length ({data.Length}); last item dropped");
            }

            var dict = new Dictionary<String, String>();
            for (var i = 0; i + 1 < data.Length; i += 2)
            {
                // Items are read as key/value pairs; a repeated key keeps the last value.
                dict[data[i]] = data[i + 1];
            }

            return dict;
        }

        #endregion

        #region Thread Monitoring

        /// <summary>
        /// Update or register a custom context value (e.g. marshalled context
        /// reported by an extraneous process).
        /// </summary>
        public static void UpdateContext(String key, Object value)
        {
            // Values set before initialization are dropped and not replayed later.
            if (!s_issSentryInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    // This replaces any existing context with the same key for all later events.
                    scope.Contexts[key] = value;
                });
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Telemetry - Custom context setting error (" + key + ")");
            }
        }

        #endregion // Thread Monitoring
 
        #region Custom Events

        /// <summary>
        /// Capture a message event with optional file attachments, tags, and contexts
        /// </summary>
        /// <param name="message">The message to capture</param>
        /// <param name="attachmentFiles">List of file paths to attach (can be null or empty)</param>
        /// <param name="level">Severity level for the message</param>
        /// <param name="tags">Optional key-value tags to attach (can be null)</param>
        /// <param name="contexts">Optional context data to attach (can be null)</param>
        public static void CaptureMessage(String message,
            List<String>? attachmentFiles = null,
            SentryLevel level = SentryLevel.Error,
            Dictionary<String, String>? tags = null,
            Dictionary<String, Object>? contexts = null)
        {
            try
            {
                SentryErrorMonitoring.EnsureSentryIsInitialized();
                
                if (!s_issSentryInitialized)
                {
                    return;
                }

                // The tags, contexts and attachments are applied only to this message's scope, not
                // to the global scope.
                SentrySdk.CaptureMessage(message, scope =>
                {
                    // Set message level
                    scope.Level = level;

                    // Add tags
                    SentryErrorMonitoring.AddTagsToScope(scope, tags);

                    // Add contexts
                    SentryErrorMonitoring.AddContextsToScope(scope, contexts);

                    // Add attachments
                    SentryErrorMonitoring.AddAttachmentsToScope(scope, attachmentFiles);
                }, SentryLevel.Info);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Sentry - Tracer - CaptureMessage");
            }
        }

        private static void AddTagsToScope(Scope scope, Dictionary<String, String>? tags)
        {
            if (tags is null || tags.Count == 0)
            {
                return;
            }

            foreach (var tag in tags)
            {
                scope.SetTag(tag.Key, tag.Value);
            }
        }

        private static void AddContextsToScope(Scope scope, Dictionary<String, Object>? contexts)
        {
            if (contexts is null || contexts.Count == 0)
            {
                return;
            }

            foreach (var context in contexts)
            {
                scope.Contexts[context.Key] = context.Value;
            }
        }

        private static void AddAttachmentsToScope(Scope scope, List<String>? attachmentFiles)
        {
            if (attachmentFiles is null || attachmentFiles.Count == 0)
            {
                return;
            }

            var successAttachments = new List<String>();
            var failedAttachments = new List<String>();

            foreach (var filePath in attachmentFiles)
            {
                try
                {
                    // Existence is checked only here, so a file deleted after this point may still
                    // fail when the event is sent.
                    if (IsValidAttachmentFile(filePath))
                    {
                        scope.AddAttachment(filePath);
                        // Only file names are recorded, so full paths do not reach the stats
                        // context.
                        successAttachments.Add(Path.GetFileName(filePath));
                    }
                    else
                    {
                        failedAttachments.Add(Path.GetFileName(filePath));
                    }
                }
                catch (IOException ioEx)
                {
                    Tracer.Error(ioEx, "Sentry - Failed to add attachment due to IO error: " + filePath);
                    failedAttachments.Add(Path.GetFileName(filePath));
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Sentry - Failed to add attachment: " + filePath);
                    failedAttachments.Add(Path.GetFileName(filePath));
                }
            }

            // Add attachment status to context for debugging
            if (successAttachments.Count > 0 || failedAttachments.Count > 0)
            {
                // Despite the key names, both entries hold lists of file names, not counts.
                scope.Contexts["attachment_stats"] = new Dictionary<String, Object>
                {
                    { "success_count", successAttachments },
                    { "failure_count", failedAttachments }
                };
            }
        }

        private static Boolean IsValidAttachmentFile(String? filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return false;
            }

            return File.Exists(filePath);
        }

        #endregion // Custom Events

        #region Plugin/Device Installation

        /// <summary>
        /// Report installation failure with sanitized error details only
        /// </summary>
        public static void ReportPluginInstallationFailure(
            String operation,
            String packageName,
            String pluginName,
            ZalbevanErrorCodes errorCode,
            String errorMessage,
            Exception? exception = null,
            String? pluginVersion = null)
        {
            try
            {
                // Both the operation and the error text are embedded in the message, so different
                // errors produce different message strings.
                String message = $"CaptureMessage: PluginInstallationFailed - Operation:{operation} Error:{errorMessage}";

                // Null arguments become empty strings so every tag and context key is always
                // present.
                var tags = new DictionaryNoCase<String>
                {
                    { "operation", operation ?? String.Empty },
                    { "error_code", errorCode.ToString() },
                    { "plugin_name", pluginName ?? String.Empty },
                    { "package_name", packageName ?? String.Empty },
                    { "plugin_version", pluginVersion ?? String.Empty }
                };

                // Minimal context - only what's needed for debugging
                var context = new DictionaryNoCase<Object>
                {
                    ["plugin_installation"] = new DictionaryNoCase<Object>
                    {
                        ["operation"] = operation ?? String.Empty,
                        ["package_name"] = packageName ?? String.Empty,
                        ["plugin_name"] = pluginName ?? String.Empty,
                        ["plugin_version"] = pluginVersion ?? String.Empty,
                        ["error_code"] = errorCode.ToString(),
                        ["error_message"] = errorMessage ?? String.Empty,
                        ["exception_type"] = exception?.GetType()?.FullName ?? String.Empty,
                        ["exception_message"] = exception?.Message ?? String.Empty,
                    }
                };

                // Installation failures are reported at Warning level with no attachments.
                CaptureMessage(message, null, SentryLevel.Warning, tags, context);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to report plugin installation failure");
            }
        }

        #endregion // Plugin/Device Installation
    }
}
