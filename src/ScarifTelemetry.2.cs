/*
 * Collects telemetry events into an in-memory JSON batch, moves finished batches onto a queue and
 * writes them as files in a telemetry folder under the temp directory. The single instance is
 * created lazily. Each Track call passes the CanTrackEvent gate and then adds an event, under
 * telemetryLock, to the "events" array of the current batch. When the batch reaches
 * ScarifBufferSize, or the timer fires, SaveBufferToFile queues the batch, starts a fresh one and
 * writes the queue on a background task; Flush does the same on the caller's thread.
 * InitializeTelemetry or EnableTelemetry must create a batch first; until then events find no
 * array and are dropped.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json.Linq;

    using Zalbevan.Service;

    public partial class ScarifTelemetry
    {
        private const String appTypeDirectActionApplicationTracerName = "EnableTelemetry";
        private const String appTypeOptionsPlusApplicationTracerName = "EnableTelemetryOptionsPlus";
        /// <summary>
        /// Section used for the Scarif-specific settings; the two enable flags and the consent flag
        /// are read without a section.
        /// </summary>
        private const String ScarifSettingsSection = "Scarif";
        public static ScarifTelemetry Instance => lazyInstance.Value;

        /// <summary>
        /// Lazy's default thread-safe mode runs the private constructor once even when Instance is
        /// first read from several threads at the same time.
        /// </summary>
        private static readonly Lazy<ScarifTelemetry> lazyInstance = new (() => new ScarifTelemetry());

        /// <summary>
        /// Fires SaveBufferToFile every ScarifSendIntervalMinutes; ResetTimer restarts the
        /// countdown after a save triggered by buffer size.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Batches waiting to be written: EnqueueCurrentBatch adds them, SaveToFile drains the
        /// queue and puts back the ones it could not write.
        /// </summary>
        private readonly ConcurrentQueue<JObject> scarifQueue;
        /// <summary>
        /// Batch currently being filled; it is read and replaced only while telemetryLock is held.
        /// </summary>
        private JObject telemetryBatch;
        private readonly Object telemetryLock;
        private Boolean enabledForDirectAction;
        private Boolean enabledForOptionsPlus;
        public Int32 ScarifBufferSize { get; }
        public Boolean SendToScarif { get; }
        public Boolean EncryptScarifFile { get; }
        public Int32 ScarifSendIntervalMinutes { get; }
        public String TelemetryDirectoryPath { get; }
        public String LogiHostId => LpsSession.HostId;
        public String OsVersion => LpsSession.OsVersion;

        public Boolean IsEnabled { get; private set; } = false;
        public Boolean PersonalDataConsent { get; private set; } = false;
        /// <summary>
        /// Used as a case-insensitive concurrent set of daily report event ids; the Byte values are
        /// ignored.
        /// </summary>
        private readonly ConcurrentDictionary<String, Byte> dailyUsageReportsSent;
        private ScarifTelemetry()
        {
            this.scarifQueue = new ConcurrentQueue<JObject>();
            this.telemetryLock = new Object();
            // Defaults are set before the try block, so both flags stay true if reading the
            // settings throws.
            this.enabledForDirectAction = true;
            this.enabledForOptionsPlus = true;
            this.dailyUsageReportsSent = new ConcurrentDictionary<String, Byte>(StringExtensions.StringComparerNoCase);
            try
            {
                Tracer.Trace("ScarifTelemetry.ctor.");
                this.ScarifBufferSize = ZalbevanSettings.Instance.Get("ScarifBufferSize", DefaultScarifBufferSize, ScarifSettingsSection);
                this.enabledForDirectAction = ZalbevanSettings.Instance.Get("EnableTelemetry", true);
                this.enabledForOptionsPlus = ZalbevanSettings.Instance.Get("EnableTelemetryOptionsPlus", true);
                this.SendToScarif = ZalbevanSettings.Instance.Get("SendToScarif", true, ScarifSettingsSection);
                this.EncryptScarifFile = ZalbevanSettings.Instance.Get("EncryptScarifFile", true, ScarifSettingsSection);
                this.ScarifSendIntervalMinutes = ZalbevanSettings.Instance.Get("ScarifSendIntervalMinutes", DefaultScarifSendIntervalMinutes, ScarifSettingsSection);
                this.TelemetryDirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), ScarifTelemetryDirectoryName);
                // Due time and period are both the interval; with an interval of 10, the first
                // save runs 10 minutes after construction and then every 10 minutes.
                this.timer = new Timer(SaveBufferToFile, null, TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes), TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes));
            }
            catch (Exception e)
            {
                // An exception leaves the remaining properties, and possibly the timer, at their
                // defaults, so telemetry is forced off.
                this.IsEnabled = false;
                Tracer.Error(e, "ScarifTelemetry.ctor error.");
            }
        }

        /// <summary>
        /// Prepares telemetry for use: stops early in debug mode or when the directory cannot be
        /// created, otherwise computes the enabled state, loads consent and creates the first
        /// batch. Exceptions are logged and turn telemetry off.
        /// </summary>
        public void InitializeTelemetry()
        {
            try
            {
                Tracer.Trace("ScarifTelemetry.InitializeTelemetry.");

                // Returning here leaves telemetryBatch null, so later events have no array to go
                // into and are dropped.
                if (LpsSession.HostId == DebugModeLogiHostId)
                {
                    this.IsEnabled = false;
                    Tracer.Trace("HostId is DefaultHostId, pausing initialization.");
                    return;
                }

                if (!IoHelpers.EnsureDirectoryExists(this.TelemetryDirectoryPath))
                {
                    Tracer.Trace("Directory not found: " + this.TelemetryDirectoryPath + ", pausing initialisation.");
                    this.IsEnabled = false;
                    return;
                }

                Tracer.Trace("Zalbevan user: " + this.LogiHostId + ".");
                Tracer.Trace("ScarifTelemetry.InitializeTelemetry: OS = " + this.OsVersion + ".");

                // The state is computed before InitBatch because the batch header copies IsEnabled
                // into "anyDevicesConnected".
                this.SetCorrectTelemetryState();
                this.PersonalDataConsent = ZalbevanSettings.Instance.Get("PersonalDataConsent", false);
                Tracer.Trace($"Personal Data Consent: {this.PersonalDataConsent}");

                this.InitBatch();
                Tracer.Trace("TelemetryZalbevanEventsComplete");
            }
            catch (Exception e)
            {
                this.IsEnabled = false;
                Tracer.Error(e, "ScarifTelemetry.InitializeTelemetry error.");
            }
        }

        /// <summary>
        /// Stores and persists the flag for one application type, recomputes IsEnabled and returns
        /// it. An unsupported type throws before any state changes.
        /// </summary>
        public Boolean EnableTelemetry(ConfigurationWindowType applicationType, Boolean enable)
        {
            Tracer.Trace($"ScarifTelemetry.EnableTelemetry: {enable}, {applicationType}");

            switch (applicationType)
            {
                case ConfigurationWindowType.DirectAction:
                    this.enabledForDirectAction = enable;
                    ZalbevanSettings.Instance.Set("EnableTelemetry", this.enabledForDirectAction);
                    break;
                case ConfigurationWindowType.OptionsPlus:
                    this.enabledForOptionsPlus = enable;
                    ZalbevanSettings.Instance.Set("EnableTelemetryOptionsPlus", this.enabledForOptionsPlus);
                    break;
                default:
                    throw new NotSupportedException($"EnableTelemetry only supports ScarifAppType.DirectAction and ScarifAppType.OptionsPlus, not {applicationType}");
            }

            var previousState = this.IsEnabled;
            this.SetCorrectTelemetryState();

            // When telemetry turns on, a fresh batch is made first so the state-change event lands
            // in it. When it turns off, the event is added before the save, so the last batch
            // written carries the "off" record.
            if (this.IsEnabled && !previousState)
            {
                this.InitBatch();
                this.AddAnalyticStateChangedEvent();
            }
            else if (!this.IsEnabled && previousState)
            {
                this.AddAnalyticStateChangedEvent();
                this.SaveBufferToFile(null);
            }

            return this.IsEnabled;
        }

        /// <summary>
        /// Replaces the current batch with a new header and an empty event list; the old batch is
        /// lost unless it was queued first. Monitor locks are re-entrant, so calling this from
        /// EnqueueCurrentBatch while already holding telemetryLock is allowed.
        /// </summary>
        private void InitBatch()
        {
            lock (this.telemetryLock)
            {
                this.telemetryBatch = new JObject
                {
                    ["schemaVersion"] = "0.1.0",
                    ["installationId"] = "0",
                    ["zalbevanVersion"] = Helpers.ZalbevanSoftwareVersion.ToString(),
                    ["zalbevanUserId"] = this.LogiHostId,
                    ["zalbevanUserPlatform"] = Helpers.GetOperatingSystem().ToString().ToLower(),
                    ["zalbevanUserOSVersion"] = this.OsVersion,
                    ["zalbevanUserOSBits"] = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                    ["anyDevicesConnected"] = this.IsEnabled,
                    ["zalbevanUserLocale"] = Thread.CurrentThread.CurrentCulture.Name,
                    ["zalbevanUserTimeZone"] = ZalbevanSettings.Instance.Get("Current_Timezone", "", null).Trim(),
                    ["batchTimestamp"] = DateTime.UtcNow.ToString("o"),

                };
                // The event array is added after the header fields, under the key "events".
                this.telemetryBatch["events"] = new JArray();
            }
        }

        /// <summary>
        /// Records the current IsEnabled as 1 or 0; nothing is recorded when no batch exists.
        /// </summary>
        private void AddAnalyticStateChangedEvent()
        {
            lock (this.telemetryLock)
            {
                if (!this.TryGetCurrentBatchEvents(out var events))
                {
                    return;
                }

                var analyticsStateChangedEvent = new JObject
                {
                    ["eventCategory"] = ScarifTelemetryEventCategory.info.ToString(),
                    ["eventId"] = ScarifTelemetryEventId.TELEMETRY_STATE_CHANGED.ToString(),
                    ["eventTimestamp"] = DateTime.UtcNow.ToString("o"),
                    ["eventSessionId"] = LpsSession.SessionId,
                    ["newTelemetryState"] = IsEnabled ? 1 : 0
                };

                events.Add(analyticsStateChangedEvent);
            }
        }

        /// <summary>
        /// Only stores and persists the flag; neither IsEnabled nor CanTrackEvent reads it.
        /// </summary>
        public void SetPersonalDataConsent(Boolean set)
        {
            Tracer.Trace($"Attempted to set consent to {set}.");

            this.PersonalDataConsent = set;

            ZalbevanSettings.Instance.Set("PersonalDataConsent", this.PersonalDataConsent);
        }

        /// <summary>
        /// Gives a fixed hex id string for three device types; Unknown, CirqueVelocis and any other
        /// value give null.
        /// </summary>
        public static String GetDeviceHexIdString(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Unknown:
                    break;
                case DeviceType.CirqueX9:
                    return "0xC2BC";
                case DeviceType.CirqueVelocis:
                    break;
                case DeviceType.StudioA7:
                    return "0xA780";
                case DeviceType.KeyBoard:
                    return "0x4B32";
                default:
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Only the ScarifTelemetryUserConsentChanged id matches, and the comparison ignores case;
        /// CanTrackEvent uses this to let that one event through while telemetry is off.
        /// </summary>
        public static Boolean IsEventUnconsented(String eventName)
        {
            return ScarifTelemetryEventId.ScarifTelemetryUserConsentChanged.ToString().EqualsNoCase(eventName);
        }

        /// <summary>
        /// Has the timer callback signature and ignores state. If the directory cannot be ensured,
        /// telemetry is turned off and the batch stays in memory. Otherwise it queues the batch and
        /// starts the write without waiting for it.
        /// </summary>
        public void SaveBufferToFile(Object state)
        {
            if (!IoHelpers.EnsureDirectoryExists(this.TelemetryDirectoryPath))
            {
                Tracer.Trace("Directory not found: " + this.TelemetryDirectoryPath + ", pausing save.");
                this.IsEnabled = false;
                return;
            }

            this.EnqueueCurrentBatch();

            // An empty batch is not queued, so a timer tick with no events and no leftover
            // failures starts no task.
            if (this.scarifQueue.Count > 0)
            {
                _ = Helpers.StartNewTask(() => this.SaveToFile(), TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Drains the queue on the calling thread and gives each batch up to Scarif_MaxSaveRetries
        /// attempts. With a value of 3, two failures log warnings and a third logs an error and
        /// gives the batch up for this pass. Failed batches are collected and queued again only
        /// after the loop; queuing them inside the loop would let TryDequeue pick them up again at
        /// once and never stop.
        /// </summary>
        public void SaveToFile()
        {
            var failedBatches = new List<JObject>();
            while (this.scarifQueue.TryDequeue(out var telemetryBatchToSave))
            {
                var telemetryUploadRetries = Scarif_MaxSaveRetries;
                var batchSaved = false;
                while (!batchSaved && telemetryUploadRetries > 0)
                {
                    try
                    {
                        var batchString = telemetryBatchToSave.ToString();
                        // The file is written under a temporary name and renamed to the ready
                        // extension only after the write finishes; each attempt uses a new Guid
                        // name.
                        var fileName = $"{Guid.NewGuid().ToString()}{ScarifTelemetry.NewFileExtensionGuidSeparator}";
                        var fullFilePath = Path.Combine(this.TelemetryDirectoryPath, fileName);
                        if (this.EncryptScarifFile)
                        {
                            SimpleEncryption.WriteToFile(batchString, fullFilePath, ScarifBatchEncryptionCodeComplexity);
                        }
                        else
                        {
                            File.WriteAllText(fullFilePath, batchString);
                        }
                        // The final true lets the move replace an existing file at the target
                        // path.
                        IoHelpers.MoveFile(fullFilePath, fullFilePath.Replace(ScarifTelemetry.NewFileExtensionGuidSeparator, ScarifTelemetry.ReadyFileExtension), true);
                        Tracer.Trace(ScarifBatchSaveSuccessTracer + fullFilePath);

                        batchSaved = true;
                    }
                    catch (Exception e)
                    {
                        telemetryUploadRetries--;
                        if (telemetryUploadRetries == 0)
                        {
                            Tracer.Error(e, ScarifBatchDiscardedFailureTracer);
                        }
                        else
                        {
                            Tracer.Warning($"ScarifTelemetry.SaveToFile error. Retrying... Attempts left: {telemetryUploadRetries}");
                        }
                    }
                }

                if (!batchSaved)
                {
                    failedBatches.Add(telemetryBatchToSave);
                }
            }

            // Put back in queue for another try later.
            foreach (var failedBatch in failedBatches)
            {
                this.scarifQueue.Enqueue(failedBatch);
            }
        }

        /// <summary>
        /// Writes synchronously on the caller's thread and, unlike SaveBufferToFile, does not check
        /// the directory. It runs when telemetry is on or when the batch holds events that are
        /// allowed while telemetry is off.
        /// </summary>
        public void Flush()
        {
            try
            {
                // Save current batch.
                if (this.IsEnabled || this.BatchContainsUnconsentedEvents())
                {
                    this.EnqueueCurrentBatch();
                    this.SaveToFile();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetry.Flush: Error flushing.");
            }
        }

        /// <summary>
        /// Turns the readable, non-indexer public instance properties declared on the object's
        /// runtime type into string properties; inherited properties are left out. With prefix
        /// "plugin", "Name" becomes "pluginName", while "PluginId" keeps its name because it
        /// already starts with the prefix (ignoring case). Null values are stored as null, and a
        /// null object ends in the logged catch.
        /// </summary>
        public void TrackObjectEvent(ScarifTelemetryEventCategory telemetryEventCategory,
            ScarifTelemetryEventId telemetryEventId, Object propertiesObject, String prefix = null)
        {
            try
            {
                if (!this.CanTrackEvent(telemetryEventId.ToString()))
                {
                    return;
                }
                var properties = new Dictionary<String, String>();

                var objectProperties = propertiesObject.GetType().GetProperties(
                    BindingFlags.Public |
                    BindingFlags.Instance |
                    BindingFlags.DeclaredOnly);

                foreach (var propertyInfo in objectProperties)
                {
                    if (!propertyInfo.CanRead || propertyInfo.GetIndexParameters().Length > 0)
                    {
                        //skip indexers and write-only properties.
                        continue;
                    }

                    var name = String.IsNullOrEmpty(prefix) || propertyInfo.Name.StartsWithNoCase(prefix) ? propertyInfo.Name : prefix + propertyInfo.Name;
                    properties[name] = propertyInfo.GetValue(propertiesObject)?.ToString();
                }

                this.TrackEvent(telemetryEventCategory, telemetryEventId, properties);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetry.TrackObjectEvent error.");
            }
        }

        /// <summary>
        /// Converts the enums to strings and calls the string overload, which runs the same
        /// CanTrackEvent check again.
        /// </summary>
        public void TrackEvent(ScarifTelemetryEventCategory telemetryEventCategory,
            ScarifTelemetryEventId telemetryEventId, IDictionary<String, String> properties = null,
            IDictionary<String, Int32> numericProperties = null,
            IDictionary<String, JObject> jobjectProperties = null,
            IDictionary<String, Double> metrics = null)
        {
            try
            {
                if (!this.CanTrackEvent(telemetryEventId.ToString()))
                {
                    return;
                }

                this.TrackEvent(telemetryEventCategory.ToString(), telemetryEventId.ToString(),
                    properties, numericProperties, jobjectProperties, metrics);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetry.TrackEvent error.");
            }
        }

        public void TrackEvent(String telemetryEventCategory,
            String telemetryEventId,
            IDictionary<String, String> properties = null,
            IDictionary<String, Int32> numericProperties = null,
            IDictionary<String, JObject> jobjectProperties = null,
            IDictionary<String, Double> metrics = null)
        {
            // An event is dropped when properties contains this key with a null value; a missing
            // key, a non-null value or null properties all let it through.
            var uninstallationIDKey = "ActiveHost";
            try
            {
                if (this.CanTrackEvent(telemetryEventId)
                        && (properties == null || !properties.TryGetValue(uninstallationIDKey, out var activeHost)
                             || activeHost != null))
                {
                    this.TrackEventInternal(telemetryEventCategory,
                        telemetryEventId, properties, numericProperties, jobjectProperties, metrics);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"ScarifTelemetry.TrackEvent with {uninstallationIDKey}.");
            }
        }

        /// <summary>
        /// Builds the event from four standard fields, then copies the string, integer, JObject and
        /// double dictionaries in that order. A later key overwrites an earlier one, including the
        /// standard fields.
        /// </summary>
        public void TrackEventInternal(String eventCategory,
            String eventId,
            IDictionary<String, String> properties,
            IDictionary<String, Int32> numericProperties,
            IDictionary<String, JObject> jobjectProperties,
            IDictionary<String, Double> metrics)
        {
            try
            {
                lock (this.telemetryLock)
                {
                    if (!this.TryGetCurrentBatchEvents(out var events))
                    {
                        return;
                    }

                    var scarifEvent = new JObject
                    {
                        ["eventCategory"] = eventCategory,
                        ["eventId"] = eventId,
                        ["eventTimestamp"] = DateTime.UtcNow.ToString("o"),
                        ["eventSessionId"] = LpsSession.SessionId
                    };

                    if (properties != null && properties.Count > 0)
                    {
                        foreach (var keyValuePair in properties)
                        {
                            scarifEvent[keyValuePair.Key] = keyValuePair.Value;
                        }
                    }

                    if (numericProperties != null && numericProperties.Count > 0)
                    {
                        foreach (var keyValuePair in numericProperties)
                        {
                            scarifEvent[keyValuePair.Key] = keyValuePair.Value;
                        }
                    }

                    if (jobjectProperties != null && jobjectProperties.Count > 0)
                    {
                        foreach (var keyValuePair in jobjectProperties)
                        {
                            scarifEvent[keyValuePair.Key] = keyValuePair.Value;
                        }
                    }

                    if (metrics != null && metrics.Count > 0)
                    {
                        foreach (var keyValuePair in metrics)
                        {
                            scarifEvent[keyValuePair.Key] = keyValuePair.Value;
                        }
                    }

                    events.Add(scarifEvent);

                    // If we have enough events, save current telemetry to a file.
                    if (events.Count >= this.ScarifBufferSize)
                    {
                        this.SaveBufferToFile(null);
                        this.ResetTimer();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ScarifTelemetry.TrackEvent error.");
            }
        }

        /// <summary>
        /// A batch with no events is kept as it is rather than queued, so empty files are never
        /// written.
        /// </summary>
        private void EnqueueCurrentBatch()
        {
            lock (this.telemetryLock)
            {
                if (this.TryGetCurrentBatchEvents(out var events) && events.Count > 0)
                {
                    this.scarifQueue.Enqueue(this.telemetryBatch);
                    // Create a new batch.
                    this.InitBatch();
                }
            }
        }

        /// <summary>
        /// Sets both the due time and the period back to the full interval.
        /// </summary>
        private void ResetTimer()
        {
            this.timer.Change(TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes), TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes));
        }

        /// <summary>
        /// While telemetry is off, only the consent-change event passes; while it is on, every
        /// event passes.
        /// </summary>
        private Boolean CanTrackEvent(String eventId)
        {
            if (!this.IsEnabled)
            {
                return IsEventUnconsented(eventId);
            }

            return true;
        }

        private Boolean TryGetCurrentBatchEvents(out JArray events)
        {
            // A null batch or a missing or non-array event list gives false.
            events = this.telemetryBatch?[ScarifTelemetryEvent.EventListName] as JArray;
            return events != null;
        }

        /// <summary>
        /// Returns true the first time an id is seen (ignoring case) and false on later calls;
        /// nothing here clears the set, so "usage" succeeds once for the life of the instance.
        /// </summary>
        public Boolean CanSendDailyUsageReport(String eventId)
        {
            //bool for success
            if (this.dailyUsageReportsSent.ContainsKey(eventId))
            {
                return false;
            }

            this.dailyUsageReportsSent[eventId] = 0;
            return true;
        }

        public void SendPluginUserFeedback(String pluginName, Int32 rating, String comment, String trigger)
        {
            const String feedbackEvent = "userFeedback";
            // The event uses the ScarifTelemetryUserConsentChanged id, the one id
            // IsEventUnconsented accepts.
            var telemetryEvent = this.CreateEvent(ScarifTelemetryEventCategory.usage, ScarifTelemetryEventId.ScarifTelemetryUserConsentChanged);
            telemetryEvent.AddNumericProperty("rating", rating)
                .AddProperty("comment", comment)
                .AddProperty("trigger", trigger)
                .AddProperty("feedbackEvent", feedbackEvent + "|plugin|" + pluginName);
            // Track adds the event and Flush writes it right away; for plugin "Foo", feedbackEvent
            // is "userFeedback|plugin|Foo".
            telemetryEvent.Track();
            telemetryEvent.Flush();
        }
    }
}
