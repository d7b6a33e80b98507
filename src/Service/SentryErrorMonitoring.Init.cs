/*
 * The parts of SentryErrorMonitoring that its file calls but does not hold: starting the SDK
 * (DSN from the Service section's SentryDsn setting, else the built-in one), the startup crash
 * pass that follows it, the choice and upload of minidump candidates, the minidump endpoint, the
 * pruning of process release records and the reading of .ips crash reports.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json.Linq;
    using Sentry;

    public static partial class SentryErrorMonitoring
    {
        private const String SentryDsnSettingName = "SentryDsn";

        private static readonly Object _initLock = new Object();

        /// <summary>
        /// Starts the SDK once. A DSN that is not an absolute URI (the built-in placeholder) leaves
        /// monitoring off and _initialized false; nothing throws. After a successful start the
        /// process release is recorded and the minidump pass runs.
        /// </summary>
        public static void Init()
        {
            lock (_initLock)
            {
                if (_initialized)
                {
                    return;
                }

                var dsn = ZalbevanSettings.Instance.Get(SentryDsnSettingName, null, section: "Service")?.Trim();
                if (String.IsNullOrEmpty(dsn))
                {
                    dsn = ZalbevanOdinSentryDsn;
                }

                if (!Uri.TryCreate(dsn, UriKind.Absolute, out _))
                {
                    Tracer.Warning("Sentry DSN is not set; error monitoring stays off");
                    return;
                }

                try
                {
                    SentrySdk.Init(options =>
                    {
                        options.Dsn = dsn;
                        if (!String.IsNullOrEmpty(DiagnosticLoggerFile))
                        {
                            options.Debug = true;
                            options.DiagnosticLogger = new FileDiagnosticAdapter(DiagnosticLoggerFile);
                        }

                        options.AutoSessionTracking = false;
                        options.IsGlobalModeEnabled = true;
                        options.Release = $"zalbevan@{Helpers.ZalbevanSoftwareVersion}";
                        options.Environment = GetMinidumpEnvironment(IsInternalBuild, options.Debug);
                        options.DisableAppDomainUnhandledExceptionCapture();
                        options.DisableUnobservedTaskExceptionCapture();
                        options.AddEventProcessor(new SentryErrorMonitoringEventWriter());
                        options.SetBeforeSend(SetEventUser);
                    });
                    _initialized = true;
                    _shouldSendToSentry = true;
                    Tracer.Trace($"Sentry error monitoring started for {new Uri(dsn).Host}");
                }
                catch (Exception ex)
                {
                    _initialized = false;
                    Tracer.Error(ex, "Cannot start Sentry error monitoring");
                    return;
                }
            }

            RecordCurrentProcessRelease();
            try
            {
                CheckAndReportWindowsMinidumps();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Minidump pass failed");
            }
        }

        /// <summary>The user of every event is this machine's host id, or the session id while no host id is known.</summary>
        private static SentryEvent SetEventUser(SentryEvent sentryEvent)
        {
            try
            {
                if (LpsSession.IsInitialized)
                {
                    sentryEvent.User ??= new SentryUser();
                    sentryEvent.User.Id = LpsSession.HostId != LpsSession.UnknownHostId ? LpsSession.HostId : LpsSession.SessionId;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Unexpected error in BeforeSend");
            }

            return sentryEvent;
        }

        /// <summary>
        /// The supported dumps of the folder that are newer than the checkpoint (or as old, and
        /// named after the checkpoint's file), oldest first, at most MaxDiscoveryCount of them.
        /// Stops listing when the budget runs out.
        /// </summary>
        private static List<FileInfo> SelectMinidumpCandidates(
            String folder,
            UploadHelpers.UploadSettings options,
            DateTime sinceUtc,
            Func<Boolean> outOfBudget,
            String lastFileName)
        {
            var candidates = new List<FileInfo>();
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.dmp"))
            {
                if (outOfBudget())
                {
                    break;
                }

                if (!IsSupportedMinidumpFileName(file.Name))
                {
                    continue;
                }

                var writtenUtc = file.LastWriteTimeUtc;
                if (writtenUtc > sinceUtc ||
                    (writtenUtc == sinceUtc && !String.IsNullOrEmpty(lastFileName) && StringComparer.OrdinalIgnoreCase.Compare(file.Name, lastFileName) > 0))
                {
                    candidates.Add(file);
                }
            }

            candidates.Sort(CompareMinidumpsByAge);
            return candidates.Take(options.MaxDiscoveryCount).ToList();
        }

        /// <summary>
        /// Uploads the candidates oldest first within the startup time budget, the per-startup
        /// limit and the daily (windowed) limit. Each upload attempt counts against the daily
        /// limit. The checkpoint moves past a file once it is uploaded, refused by the server,
        /// too large, or out of retries. A rate-limited or failed upload is kept in the retry
        /// state and ends the pass until its next attempt time.
        /// </summary>
        private static void ProcessMinidumpCandidates(
            List<FileInfo> candidates,
            UploadHelpers.UploadSettings options,
            Dictionary<Int32, String> managedCrashEventsPerPid,
            Func<FileInfo, UploadHelpers.EventMetadata, UploadHelpers.UploadFailure> upload,
            Func<TimeSpan> elapsed,
            Int32 uploadsToday,
            Action<Int32> saveUploadsToday,
            Action<DateTime> updateCheckTimestamp,
            MinidumpRetryState retryState,
            Action<MinidumpRetryState> saveRetryState,
            Func<DateTime> utcNow,
            Action<DateTime, String> advanceCheckpoint)
        {
            var budget = TimeSpan.FromSeconds(options.MaxStartupSeconds);
            var uploadsThisStartup = 0;
            foreach (var file in candidates)
            {
                if (elapsed() >= budget || uploadsThisStartup >= options.MaxUploadsPerStartup || uploadsToday >= options.MaxUploadsPerDay)
                {
                    Tracer.Trace($"Minidump upload limit reached after {uploadsThisStartup} uploads ({uploadsToday} in the current window)");
                    return;
                }

                var fileId = CreateMinidumpFileId(file);
                var isRetry = retryState.FileId == fileId;
                if (isRetry && retryState.NextAttemptUtc > utcNow())
                {
                    Tracer.Trace($"Minidump '{file.Name}' waits for its next attempt at {retryState.NextAttemptUtc:o}");
                    return;
                }

                if (file.Length > options.MaxRawBytes)
                {
                    Tracer.Warning($"Minidump '{file.Name}' is larger than {options.MaxRawBytes} bytes, skipped");
                    advanceCheckpoint(file.LastWriteTimeUtc, file.Name);
                    continue;
                }

                var read = MiniDumpMetadataReader.ReadMetadataResult(file);
                if (read.Status == MiniDumpMetadataReader.MiniDumpMetadataReadStatus.AccessDenied)
                {
                    Tracer.Trace($"Minidump '{file.Name}' cannot be read yet; trying again on a later start");
                    return;
                }

                // A dump whose streams cannot be read is still sent; its tags then carry zeros.
                var metadata = read.Metadata ?? new MiniDumpMetadataReader.MiniDumpMetadata();
                var release = ResolveProcessRelease(read.Metadata, out var releaseCorrelationFailed);
                var tags = CreateMinidumpTags(
                    Helpers.ZalbevanSoftwareVersion.ToString(),
                    null,
                    file.Length,
                    metadata,
                    RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                    false);
                tags["release_correlated"] = (!releaseCorrelationFailed).ToString().ToLowerInvariant();
                var pid = ExtractPidFromDmpFilename(file.Name);
                if (managedCrashEventsPerPid != null && managedCrashEventsPerPid.TryGetValue(pid, out var managedEventId) && !String.IsNullOrEmpty(managedEventId))
                {
                    tags["managed_event_id"] = managedEventId;
                }

                var report = new UploadHelpers.EventMetadata
                {
                    EventId = isRetry && !String.IsNullOrEmpty(retryState.EventId) ? retryState.EventId : Guid.NewGuid().ToString("N"),
                    Release = release,
                    Environment = GetMinidumpEnvironment(IsInternalBuild, false),
                    UserId = LpsSession.HostId != LpsSession.UnknownHostId ? LpsSession.HostId : LpsSession.SessionId,
                    Tags = tags,
                };

                var result = upload(file, report);
                uploadsThisStartup++;
                uploadsToday++;
                saveUploadsToday(uploadsToday);

                var attempts = (isRetry ? retryState.Attempts : 0) + 1;
                if (result.Outcome == UploadHelpers.FailureOutcome.RateLimited || result.Outcome == UploadHelpers.FailureOutcome.ServerFailure)
                {
                    if (attempts < options.MaxRetryAttempts)
                    {
                        retryState = new MinidumpRetryState
                        {
                            FileId = fileId,
                            EventId = report.EventId,
                            Attempts = attempts,
                            NextAttemptUtc = utcNow() + (result.RetryAfter ?? options.RetryDelay),
                        };
                        saveRetryState(retryState);
                        Tracer.Warning($"Minidump '{file.Name}' upload failed ({result.Outcome} {result.StatusCode}), attempt {attempts} of {options.MaxRetryAttempts}");
                        return;
                    }

                    Tracer.Warning($"Minidump '{file.Name}' dropped after {attempts} attempts");
                }
                else if (result.Outcome == UploadHelpers.FailureOutcome.ClientFailure)
                {
                    Tracer.Warning($"Minidump '{file.Name}' refused ({result.StatusCode}), skipped");
                }
                else
                {
                    Tracer.Trace($"Minidump '{file.Name}' uploaded as event {report.EventId}");
                }

                retryState = new MinidumpRetryState();
                saveRetryState(retryState);
                advanceCheckpoint(file.LastWriteTimeUtc, file.Name);
            }
        }

        /// <summary>The envelope endpoint of a minidump DSN; null (and a log line) when the DSN is empty or malformed.</summary>
        private static Uri CreateMinidumpEndpoint(String dsn, String callerName)
        {
            if (String.IsNullOrEmpty(dsn))
            {
                Tracer.Trace($"{callerName}: no MinidumpDsn setting, minidumps are not uploaded");
                return null;
            }

            try
            {
                return UploadHelpers.UploadClient.CreateEndpoint(dsn);
            }
            catch (Exception ex) when (ex is UriFormatException || ex is FormatException)
            {
                Tracer.Warning($"{callerName}: the MinidumpDsn setting is not a valid DSN", ex);
                return null;
            }
        }

        /// <summary>Deletes the process release records last written more than ProcessHistoryRetention before utcNow.</summary>
        private static void CleanupProcessHistory(String directory, DateTime utcNow)
        {
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.json"))
            {
                if (utcNow - file.LastWriteTimeUtc > ProcessHistoryRetention)
                {
                    IoHelpers.DeleteFile(file.FullName);
                }
            }
        }

        /// <summary>
        /// Reads an .ips report: a one-line JSON header followed by the JSON body. Takes the
        /// exception type and signal, the termination indicator, the faulting thread with its name,
        /// and the module and symbol of its top frames. Returns null when the body is not JSON.
        /// </summary>
        private static IpsCrashSummary ParseIpsCrashSummaryFromText(String text)
        {
            var newLine = text?.IndexOf('\n') ?? -1;
            if (newLine < 0)
            {
                return null;
            }

            JObject body;
            try
            {
                body = JObject.Parse(text.Substring(newLine + 1));
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }

            var summary = new IpsCrashSummary
            {
                ExceptionType = (String)body.SelectToken("exception.type"),
                Signal = (String)body.SelectToken("exception.signal"),
                Termination = (String)body.SelectToken("termination.indicator"),
                FaultingThread = (Int32?)body["faultingThread"] ?? 0,
            };

            var thread = (body["threads"] as JArray)?.ElementAtOrDefault(summary.FaultingThread) as JObject;
            summary.FaultingThreadName = (String)thread?["name"] ?? (String)thread?["queue"];
            var images = body["usedImages"] as JArray;
            var frames = (thread?["frames"] as JArray)?.OfType<JObject>().Take(5)
                .Select(frame => new
                {
                    Module = (String)(images?.ElementAtOrDefault((Int32?)frame["imageIndex"] ?? -1) as JObject)?["name"],
                    Symbol = (String)frame["symbol"],
                })
                .ToList();
            if (frames?.Count > 0)
            {
                summary.CrashModule = frames[0].Module;
                summary.CrashFunction = frames[0].Symbol;
                summary.TopFrames = String.Join("\n", frames.Select(frame => $"{frame.Module ?? "?"} {frame.Symbol ?? "?"}"));
            }

            return summary;
        }
    }
}
