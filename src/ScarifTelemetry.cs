/*
 * Collects usage events into one JSON batch object guarded by batchLock, and moves full or
 * timed-out batches into a concurrent queue, from which each batch is written as its own file in
 * the telemetry directory. Event calls go through CanTrackEvent, which admits every event id when
 * enabled and only the APPLICATION_USAGE_REPORT id when disabled. TrackEventInternal then appends
 * to the batch's Events array and starts a save once the buffer size is reached. SaveBufferToFile
 * runs from the timer, from that size check, or when collection is switched off; it queues the
 * current batch, starts a fresh one and hands the writing to a background task.
 * InitializeTelemetry must run before events are recorded, because TryGetCurrentBatchEvents fails
 * and events are dropped until InitBatch has created a batch.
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

    using Zalbevan.Service;

    using Newtonsoft.Json.Linq;

    public partial class ScarifTelemetry
    {
        /// <summary>
        /// Keys under which the two per-application switches are persisted; EnableTelemetry writes
        /// them and the constructor reads them back with a default of true.
        /// </summary>
        private const String SettingEnableTelemetry = "EnableTelemetry";
        private const String SettingEnableTelemetryOptionsPlus = "EnableTelemetryOptionsPlus";

        // Static instance for the singleton pattern
        private static readonly Lazy<ScarifTelemetry> Lazy = new Lazy<ScarifTelemetry>(() => new ScarifTelemetry());

        // Static instance getter for the singleton pattern
        // Use Instance property to access the singleton instance
        public static ScarifTelemetry Instance => Lazy.Value;

        // Scarif setting getters
        public Int32 ScarifBufferSize => this.scarifBufferSize;

        /// <summary>
        /// These getters expose readonly fields that are filled once in the constructor, so later
        /// changes to the settings do not reach this instance.
        /// </summary>
        public Boolean SendToScarif => this.sendToScarif;

        public Boolean EncryptScarifFile => this.encryptScarifFile;

        public Int32 ScarifSendIntervalMinutes => this.scarifSendIntervalMinutes;

        public String TelemetryDirectoryPath => this.telemetryDirectoryPath;

        // Device / Host attributes
        public String LogiHostId => LpsSession.HostId;

        /// <summary>
        /// Read from LpsSession on every access rather than cached here.
        /// </summary>
        public String OsVersion => LpsSession.OsVersion;

        // Private fields
        private readonly System.Threading.Timer timer;
        /// <summary>
        /// Completed batches waiting to be written; fed by EnqueueCurrentBatch and by SaveToFile
        /// putting back a batch that failed all of its retries.
        /// </summary>
        private readonly ConcurrentQueue<JObject> jsonBufferQueue = new();
        /// <summary>
        /// The batch currently receiving events: null until InitBatch first runs, then replaced
        /// with a new object each time a batch is queued. The methods here touch it only while
        /// holding batchLock.
        /// </summary>
        private JObject jsonBatch;
        private readonly Object batchLock = new Object();
        /// <summary>
        /// Defaults are overwritten by the constructor from settings; both are then changed only
        /// through EnableTelemetry.
        /// </summary>
        private Boolean enableTelemetryZalbevanPlus = true;
        private Boolean enableTelemetryOptionsPlus = true;
        /// <summary>
        /// Buffer size, send switch, encryption switch and interval come from the developer
        /// settings section with defaults 30, true, true and 45 minutes.
        /// </summary>
        private readonly Int32 scarifBufferSize;
        private readonly Boolean sendToScarif;
        private readonly Boolean encryptScarifFile;
        private readonly Int32 scarifSendIntervalMinutes;
        private readonly String telemetryDirectoryPath;

        // Flag that determines if the telemetry will be sent to Scarif service
        private Boolean enabled;

        // Gets a value indicating whether this class is enabled
        public Boolean IsEnabled { get => this.enabled; private set => this.enabled = value; }

        // Flag whether user has given consent to track their personal data
        private Boolean personalDataConsent;
        public Boolean PersonalDataConsent { get => this.personalDataConsent; private set => this.personalDataConsent = value; }

        /// <summary>
        /// Event ids already reported, compared case-insensitively; only the keys matter, because
        /// the stored Byte value is not read here.
        /// </summary>
        private readonly ConcurrentDictionary<String, Byte> UsageReportCollectedEvents = new ConcurrentDictionary<String, Byte>(StringExtensions.StringComparerNoCase);

        /// <summary>
        /// Created only through Lazy, so this runs once, on first access to Instance. If a settings
        /// read throws, the fields not yet assigned keep their defaults and IsEnabled is set false.
        /// </summary>
        private ScarifTelemetry()
        {
            try
            {
                Tracer.Trace("ScarifTelemetry: ScarifTelemetry()");
                this.enableTelemetryZalbevanPlus = ZalbevanSettings.Instance.Get(SettingEnableTelemetry, true);
                this.enableTelemetryOptionsPlus = ZalbevanSettings.Instance.Get(SettingEnableTelemetryOptionsPlus, true);

                // Scarif settings
                this.sendToScarif = ZalbevanSettings.Instance.Get("ScarifSendToScarif", true, "ScarifDeveloperSettings");
                this.encryptScarifFile = ZalbevanSettings.Instance.Get("ScarifEncryptFile", true, "ScarifDeveloperSettings");
                this.telemetryDirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Telemetry");
                this.scarifBufferSize = ZalbevanSettings.Instance.Get("ScarifBufferSize", 30, "ScarifDeveloperSettings");
                this.scarifSendIntervalMinutes = ZalbevanSettings.Instance.Get("ScarifSendIntervalMinutes", 45, "ScarifDeveloperSettings");
                // The first tick comes after one interval and then every interval; with the
                // default 45 that is every 45 minutes, on a thread-pool thread.
                this.timer = new Timer(this.SaveBufferToFile, null, TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes), TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes));
            }
            catch (Exception ex)
            {
                this.IsEnabled = false;
                Tracer.Error(ex, "ScarifTelemetry: ScarifTelemetry exception: ");
            }
        }

        /// <summary>
        /// Initializes the telemetry instance
        /// </summary>
        public void InitializeTelemetry()
        {
            Tracer.Trace("ScarifTelemetry: ScarifTelemetry.InitializeTelemetry()");

            try
            {
                // Don't send Scarif telemetry for Dev version builds
                if (LpsSession.HostId == " ")
                {
                    this.IsEnabled = false;
                    Tracer.Trace("ScarifTelemetry.InitializeTelemetry - Telemetry is disabled for development builds.");
                    return;
                }

                // Create target directory for temp Scarif files
                if (!IoHelpers.EnsureDirectoryExists(this.TelemetryDirectoryPath))
                {
                    this.IsEnabled = false;
                    Tracer.Trace("ScarifTelemetry.InitializeTelemetry - Telemetry directory does not exist or failed to create: " + this.TelemetryDirectoryPath + ".");
                    return;
                }

                Tracer.Trace($"ScarifTelemetry.InitializeTelemetry - Device id {this.LogiHostId} exists.");
                Tracer.Trace($"ScarifTelemetry.InitializeTelemetry - Operating system: {this.OsVersion}.");

                // Runs before the consent flag is loaded and before InitBatch, so the batch
                // header's TelemetryEnabled reflects the resulting state.
                this.SetCorrectTelemetryState();

                this.PersonalDataConsent = ZalbevanSettings.Instance.Get("ScarifPersonalDataConsent", false);

                Tracer.Trace($"ScarifTelemetry.InitializeTelemetry - categyBatch.ScarifPersonalDataConsent: {this.PersonalDataConsent}");

                // Both early returns above skip this, leaving jsonBatch null, so every later track
                // call returns without recording anything.
                this.InitBatch();

                Tracer.Trace("ScarifTelemetry.InitializeTelemetry - Initialized.");
            }
            catch (Exception ex)
            {
                this.IsEnabled = false;
                Tracer.Error(ex, "ScarifTelemetry.InitializeTelemetry - Exception: ");
            }
        }

        /// <summary>
        /// Persists the switch for the given application and re-evaluates the state. When the
        /// effective state flips, it either opens a fresh batch and records the change, or records
        /// the change in the current batch and saves that batch. Unsupported types throw before
        /// anything is stored.
        /// </summary>
        public Boolean EnableTelemetry(ConfigurationWindowType applicationType, Boolean enable)
        {
            Tracer.Trace($"ScarifTelemetry.EnableTelemetry: enable {enable}, applicationType: {applicationType}");

            switch (applicationType)
            {
                case ConfigurationWindowType.ZalbevanPlusApp:
                    this.enableTelemetryZalbevanPlus = enable;
                    ZalbevanSettings.Instance.Set(SettingEnableTelemetry, this.enableTelemetryZalbevanPlus);
                    break;
                case ConfigurationWindowType.OptionsPlusApp:
                    this.enableTelemetryOptionsPlus = enable;
                    ZalbevanSettings.Instance.Set(SettingEnableTelemetryOptionsPlus, this.enableTelemetryOptionsPlus);
                    break;
                default:
                    var message = $"EnableTelemetry(): Application type not supported yet: {applicationType}";
                    throw new NotSupportedException(message);
            }

            // Compared after SetCorrectTelemetryState to learn whether this call changed
            // IsEnabled; if it did not, no event is added and no batch is touched.
            var prevState = this.IsEnabled;

            this.SetCorrectTelemetryState();

            if (this.IsEnabled != prevState)
            {
                if (this.IsEnabled)
                {
                    // The new batch is created first, so STATE_CHANGED becomes the first event of
                    // a batch whose header already carries TelemetryEnabled true.
                    this.InitBatch();
                    this.AddAnalyticStateChangedEvent();
                }
                else
                {
                    // Added before saving, so the switch-off event, with TelemetryEnabled 0,
                    // leaves with the batch being closed.
                    this.AddAnalyticStateChangedEvent();
                    this.SaveBufferToFile(null);
                }
            }

            return this.IsEnabled;
        }

        /// <summary>
        /// Replaces the current batch under batchLock with a header and an empty Events array;
        /// events held by the replaced object are not carried over. EnqueueCurrentBatch relies on
        /// this, queuing the old object before calling here.
        /// </summary>
        private void InitBatch()
        {
            lock (this.batchLock)
            {
                // The header is fixed when the batch is created. InitTime uses the UTC round-trip
                // "o" format, and OsArchitecture is x64 on any 64-bit OS, otherwise x86.
                this.jsonBatch = new JObject
                {
                    { "EventCategory", "DataBatch" },
                    { "EventId", "INITIALISE_1" },
                    { "PluginVersion", Helpers.ZalbevanSoftwareVersion.ToString() },

                    { "LogiHostId", this.LogiHostId },

                    { "OsName", Helpers.GetOperatingSystem().ToString().ToLower() },
                    { "OsVersion", this.OsVersion },
                    { "OsArchitecture", Environment.Is64BitOperatingSystem ? "x64" : "x86" },

                    { "TelemetryEnabled", this.IsEnabled },
                    { "Locale", Thread.CurrentThread.CurrentCulture.Name },
                    { "UiLanguage", ZalbevanSettings.Instance.Get("CurrentIpaLanguage", "en").Trim() },
                    { "InitTime", DateTime.UtcNow.ToString("o") },

                    { "Events", new JArray() },
                };
            }
        }

        /// <summary>
        /// Appends directly to Events, bypassing CanTrackEvent and the buffer-size check, so the
        /// event is recorded even while disabled and never starts a save by itself.
        /// TelemetryEnabled is written as 1 or 0 here, but as a boolean in the batch header.
        /// </summary>
        private void AddAnalyticStateChangedEvent()
        {
            lock (this.batchLock)
            {
                if (!this.TryGetCurrentBatchEvents(out var currentBatchEvents))
                {
                    return;
                }

                var analyticStateChanged = new JObject
                {
                    { "EventCategory", ScarifTelemetryEventCategory.Telemetry.ToString() },
                    { "EventId", ScarifTelemetryEventId.STATE_CHANGED.ToString() },
                    { "Time", DateTime.UtcNow.ToString("o") },
                    { "SessionId", LpsSession.SessionId },
                    { "TelemetryEnabled", this.IsEnabled ? 1 : 0 },
                };

                currentBatchEvents.Add(analyticStateChanged);
            }
        }

        /// <summary>
        /// Updates the in-memory flag and persists it; the current batch is left unchanged.
        /// </summary>
        public void SetPersonalDataConsent(Boolean set)
        {
            Tracer.Trace($"Telemetry.SetPersonalDataConsent. {set}.");
            this.PersonalDataConsent = set;
            ZalbevanSettings.Instance.Set("ScarifPersonalDataConsent", this.PersonalDataConsent);
        }

        /// <summary>
        /// Maps device types to short id strings, with the three Ct variants sharing "6". Stream
        /// Deck types, Generic and any unlisted value return null, so callers must handle null.
        /// </summary>
        public static String GetDeviceHexIdString(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan:
                    return "1";
                case DeviceType.ZalbevanPlus:
                    return "2";
                case DeviceType.ZalbevanLive:
                    return "3";
                case DeviceType.ZalbevanLiveS:
                    return "4";
                case DeviceType.ZalbevanCtV2:
                case DeviceType.ZalbevanCtSE:
                case DeviceType.ZalbevanCtKDE:
                    return "6";
                case DeviceType.ZalbevanLike:
                    return "7";
                case DeviceType.StreamDeck:
                case DeviceType.StreamDeckMini:
                case DeviceType.StreamDeckXL:
                case DeviceType.StreamDeckMobile:
                case DeviceType.StreamDeckPlus:
                case DeviceType.Generic:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The only id treated as unconsented is APPLICATION_USAGE_REPORT, matched
        /// case-insensitively, so "application_usage_report" also counts.
        /// </summary>
        public static Boolean IsEventUnconsented(String eventName)
        {
            return StringExtensions.EqualsNoCase(
                ScarifTelemetryEventId.APPLICATION_USAGE_REPORT.ToString(),
                eventName);
        }

        /// <summary>
        /// Its signature matches the timer callback, and state is ignored. If the directory cannot
        /// be ensured, telemetry is disabled and the batch stays in place. Otherwise a non-empty
        /// batch is queued, and the queue is drained on a long-running task so the caller does not
        /// wait on disk I/O.
        /// </summary>
        public void SaveBufferToFile(Object state)
        {
            if (IoHelpers.EnsureDirectoryExists(this.TelemetryDirectoryPath) == false)
            {
                Tracer.Trace("Failed to create directory " + this.TelemetryDirectoryPath + ".");
                this.IsEnabled = false;
                return;
            }

            this.EnqueueCurrentBatch();

            // The queue can hold batches left over from earlier failed writes, so a write task may
            // start even when the current batch was empty.
            if (this.jsonBufferQueue.Count <= 0)
            {
                return;
            }

            // Move data to temp file
            _ = Helpers.StartNewTask(() => { this.SaveToFile(); }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Writes buffered messages JSON to destination folder. If writing a message fails 10 times, the message is
        /// put back into the queue and writing stops until the next call.
        /// </summary>
        public void SaveToFile()
        {
            // TryDequeue hands each batch to only one caller, so this background drain and a
            // synchronous Flush can run at the same time without writing the same batch twice.
            while (this.jsonBufferQueue.TryDequeue(out var currentJson))
            {
                var retryCounter = 10;
                var currentJsonSent = false;

                while (!currentJsonSent && retryCounter > 0)
                {
                    try
                    {
                        var jsonString = currentJson.ToString();
                        var fileType = ".raw";

                        // Every attempt gets a new Guid name, so a partial .raw file from a failed
                        // attempt is not reused; only the completed file is renamed to .json.
                        var fileName = Guid.NewGuid() + fileType;
                        var currentJsonFilePath = Path.Combine(this.TelemetryDirectoryPath, fileName);

                        if (this.EncryptScarifFile)
                        {
                            SimpleEncryption.WriteToFile(jsonString, currentJsonFilePath, 5);
                        }
                        else
                        {
                            File.WriteAllText(currentJsonFilePath, jsonString);
                        }

                        // Rename the file after the writing is complete to mark it as ready
                        IoHelpers.MoveFile(currentJsonFilePath, currentJsonFilePath.Replace(fileType, ".json"), true);

                        Tracer.Trace("ScarifTelemetry.SaveToFile: Successfully wrote file " + currentJsonFilePath);
                        currentJsonSent = true;
                    }
                    catch (Exception ex)
                    {
                        // For example, the first failure leaves 9 retries and logs a warning; the
                        // tenth failure reaches 0, logs an error and ends the inner loop with
                        // currentJsonSent still false.
                        retryCounter -= 1;

                        if (retryCounter == 0)
                        {
                            Tracer.Error(ex, "ScarifTelemetry.SaveToFile: Failed to enqueue file.");
                        }
                        else
                        {
                            Tracer.Warning($"ScarifTelemetry.SaveToFile: Failed to enqueue file retries left: {retryCounter}");
                        }
                    }
                }

                if (!currentJsonSent)
                {
                    // The failed batch goes to the tail of the queue, and the break stops the loop
                    // from dequeuing it again straight away, which would otherwise spin on the
                    // same failure.
                    this.jsonBufferQueue.Enqueue(currentJson);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes synchronously on the caller's thread instead of on a background task, and skips
        /// the directory check that SaveBufferToFile performs. While disabled it proceeds only if
        /// the batch holds an unconsented event, such as one recorded by SendPluginUserFeedback.
        /// Exceptions are logged, not thrown.
        /// </summary>
        public void Flush()
        {
            try
            {
                if (!this.IsEnabled)
                {
                    // If telemetry is disabled, only send unconsented events
                    if (!this.BatchContainsUnconsentedEvents())
                    {
                        return;
                    }
                }

                this.EnqueueCurrentBatch();
                this.SaveToFile();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Telemetry.Flush: Error flushing data to Scarif");
            }
        }

        /// <summary>
        /// Flattens the public, readable, non-indexer instance properties of the object into a
        /// string map, with null values kept as null. The check is made before reflection, so
        /// disabled telemetry skips that work; a null propertiesObject throws inside the try and is
        /// only logged.
        /// </summary>
        public void TrackObjectEvent(ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, Object propertiesObject, String prefix = null)
        {
            try
            {
                if (!this.CanTrackEvent(telemetryEventId.ToString()))
                {
                    return;
                }

                var properties = new Dictionary<String, String>();

                var allProperties = propertiesObject.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                for (var i = 0; i < allProperties.Length; i++)
                {
                    var propInfo = allProperties[i];

                    // Skip properties that are indexers
                    if (propInfo.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    // Skip properties that cannot be read
                    if (!propInfo.CanRead)
                    {
                        continue;
                    }

                    // With prefix "Dev", property "Name" becomes "DevName", while "DeviceId" keeps
                    // its name because it already starts with "dev" ignoring case.
                    var key = String.IsNullOrEmpty(prefix) || propInfo.Name.StartsWithNoCase(prefix)
                        ? propInfo.Name
                        : prefix + propInfo.Name;

                    properties[key] = propInfo.GetValue(propertiesObject, null)?.ToString();
                }

                this.TrackEvent(telemetryEventCategory, telemetryEventId, properties);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Telemetry.TrackObjectEvent: Error tracking event");
            }
        }

        /// <summary>
        /// Converts both enums to their names and forwards them to the string overload, which
        /// repeats the CanTrackEvent check.
        /// </summary>
        public void TrackEvent(ScarifTelemetryEventCategory telemetryEventCategory, ScarifTelemetryEventId telemetryEventId, IDictionary<String, String> properties = null, IDictionary<String, Int32> numericProperties = null, IDictionary<String, JObject> jobjectProperties = null, IDictionary<String, Double> metrics = null)
        {
            try
            {
                if (!this.CanTrackEvent(telemetryEventId.ToString()))
                {
                    return;
                }

                this.TrackEvent(telemetryEventCategory.ToString(), telemetryEventId.ToString(), properties, numericProperties, jobjectProperties, metrics);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Telemetry.TrackEvent: Failed to update batch events");
            }
        }

        public void TrackEvent(String telemetryEventCategory, String telemetryEventId, IDictionary<String, String> properties = null, IDictionary<String, Int32> numericProperties = null, IDictionary<String, JObject> jobjectProperties = null, IDictionary<String, Double> metrics = null)
        {
            try
            {
                if (!this.CanTrackEvent(telemetryEventId))
                {
                    return;
                }

                // An event that provides "LastSessionDayUtc" without a value is not tracked
                if (properties != null && properties.TryGetValue("LastSessionDayUtc", out var lastSessionDayUtc))
                {
                    if (lastSessionDayUtc == null)
                    {
                        return;
                    }
                }

                this.TrackEventInternal(telemetryEventCategory, telemetryEventId, properties, numericProperties, jobjectProperties, metrics);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Telemetry.TrackEvent: Failed to update batch events");
            }
        }

        /// <summary>
        /// Public, so a direct call skips the LastSessionDayUtc check but still needs an existing
        /// batch. Dictionaries are merged in the order properties, numeric, JObject, metrics, and a
        /// later entry overwrites a key with the same name, including the four base fields; a
        /// "Time" entry, for example, replaces the timestamp.
        /// </summary>
        public void TrackEventInternal(String eventCategory, String eventId, IDictionary<String, String> properties, IDictionary<String, Int32> numericProperties, IDictionary<String, JObject> jobjectProperties, IDictionary<String, Double> metrics)
        {
            try
            {
                lock (this.batchLock)
                {
                    if (!this.TryGetCurrentBatchEvents(out var currentBatchEvents))
                    {
                        return;
                    }

                    // Events will be created with the following attributes.
                    // Other attributes can be added as required.
                    var newEvent = new JObject
                    {
                        { "EventCategory", eventCategory },
                        { "EventId", eventId },
                        { "Time", DateTime.UtcNow.ToString("o") },
                        { "SessionId", LpsSession.SessionId },
                    };

                    if (properties is { Count: > 0 })
                    {
                        foreach (var entry in properties)
                        {
                            newEvent[entry.Key] = entry.Value;
                        }
                    }

                    if (numericProperties is { Count: > 0 })
                    {
                        foreach (var entry in numericProperties)
                        {
                            newEvent[entry.Key] = entry.Value;
                        }
                    }

                    if (jobjectProperties is { Count: > 0 })
                    {
                        foreach (var entry in jobjectProperties)
                        {
                            newEvent[entry.Key] = entry.Value;
                        }
                    }

                    if (metrics is { Count: > 0 })
                    {
                        foreach (var entry in metrics)
                        {
                            newEvent[entry.Key] = entry.Value;
                        }
                    }

                    currentBatchEvents.Add(newEvent);

                    // With the default size 30, the thirtieth event saves the batch and a new one
                    // starts. ResetTimer then puts the next timed save a full interval away. If
                    // the directory check fails, the batch stays, and each further event repeats
                    // the attempt.
                    if (currentBatchEvents.Count >= this.ScarifBufferSize)
                    {
                        // Called while batchLock is held; Monitor locks are reentrant, so the
                        // nested lock in EnqueueCurrentBatch does not block.
                        this.SaveBufferToFile(null);
                        this.ResetTimer();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Telemetry.TrackEvent: Failed to update batch events");
            }
        }

        /// <summary>
        /// Empty batches are not queued, so timer ticks with no events write nothing. Once queued,
        /// a batch gets no more events, because InitBatch assigns a new object to jsonBatch.
        /// </summary>
        private void EnqueueCurrentBatch()
        {
            lock (this.batchLock)
            {
                // Check if current batch has any events, and if so queue it
                if (this.TryGetCurrentBatchEvents(out var currentBatchEvents) && currentBatchEvents.Count > 0)
                {
                    this.jsonBufferQueue.Enqueue(this.jsonBatch);
                    this.InitBatch();
                }
            }
        }

        /// <summary>
        /// Restarts the countdown from now, keeping the same period for the ticks after it.
        /// </summary>
        private void ResetTimer()
        {
            this.timer.Change(TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes), TimeSpan.FromMinutes(this.ScarifSendIntervalMinutes));
        }

        /// <summary>
        /// When enabled, every id passes; when disabled, only ids for which IsEventUnconsented is
        /// true pass.
        /// </summary>
        private Boolean CanTrackEvent(String eventId)
        {
            // When telemetry is disabled, only unconsented events are tracked
            return !this.IsEnabled ? IsEventUnconsented(eventId) : true;
        }

        /// <summary>
        /// False before the first InitBatch, or when the batch has no Events entry of array type.
        /// </summary>
        private Boolean TryGetCurrentBatchEvents(out JArray events)
        {
            events = this.jsonBatch?["Events"] as JArray;
            return events != null;
        }

        /// <summary>
        /// Returns true the first time an id is seen in this process and false afterwards, ignoring
        /// case; for example "Daily" then "daily" gives true, then false.
        /// </summary>
        public Boolean CanSendDailyUsageReport(String eventId)
        {
            if (this.UsageReportCollectedEvents.ContainsKey(eventId))
            {
                return false;
            }
            else
            {
                this.UsageReportCollectedEvents[eventId] = 0;
                return true;
            }
        }

        /// <summary>
        /// Builds an APPLICATION_USAGE_REPORT event, so it passes CanTrackEvent even while
        /// disabled, then calls Track and Flush on it in that order. Given pluginName "X",
        /// EventName becomes "Plugin user feedback - X".
        /// </summary>
        public void SendPluginUserFeedback(String pluginName, Int32 rating, String comment, String trigger)
        {
            var eventName = "Plugin user feedback";

            var telemetryEvent = this
                .CreateEvent(ScarifTelemetryEventCategory.UsageReports, ScarifTelemetryEventId.APPLICATION_USAGE_REPORT);
            telemetryEvent
                .AddNumericProperty("ApplicationRating", rating)
                .AddProperty("ApplicationComment", comment)
                .AddProperty("Trigger", trigger)
                .AddProperty("EventName", eventName + " - " + pluginName);
            telemetryEvent.Track();
            telemetryEvent.Flush();
        }
    }
}
