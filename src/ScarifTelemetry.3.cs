/*
 * Collects telemetry events into an in-memory JSON batch, moves full or timed-out batches onto a
 * queue, and writes each queued batch to disk as its own file. Callers run InitializeTelemetry
 * first: it checks the host id and directory, reads consent and creates the first batch, and until
 * a batch exists TrackEventInternal drops events. TrackObjectEvent and the two TrackEvent
 * overloads filter and convert their input, then TrackEventInternal appends under
 * _currentBatchLock and starts a save once the buffer size is reached. The timer, switching
 * telemetry off, or Flush move the current batch onto _jsonEventBatches, and SaveToFile drains
 * that queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalbevan.Service;

namespace Zalbevan
{
  public partial class ScarifTelemetry
  {
    private const string EnableTelemetryKey = "EnableTelemetry";
    private const string EnableTelemetryOptionsPlusKey = "EnableTelemetryOptionsPlus";

    /// <summary>
    /// Fires SaveBufferToFile on the send interval; ResetTimer restarts its countdown after a save
    /// triggered by size.
    /// </summary>
    private readonly Timer _batchSaveTimer;
    /// <summary>
    /// Batches handed off from the current batch and waiting to be written; batches whose writes
    /// fail are put back here.
    /// </summary>
    private readonly ConcurrentQueue<JObject> _jsonEventBatches = new ConcurrentQueue<JObject>();
    /// <summary>
    /// Guarded by _currentBatchLock and null until InitBatch runs, which turns every event addition
    /// into a no-op.
    /// </summary>
    private JObject _currentJsonEventBatch;
    private readonly Object _currentBatchLock = new Object();
    private bool _enableTelemetry = true;
    private bool _enableTelemetryOptionsPlus = true;
    private readonly int _telemetryPageBufferSize;
    private readonly bool _telemetryPageSendToScarif;
    private readonly bool _telemetryPageEncrypt;
    private readonly int _telemetryPageSendIntervalMinutes;
    private readonly string _telemetryDirectoryPath;

    public static ScarifTelemetry Instance => _instance.Value;
    public int ScarifBufferSize => _telemetryPageBufferSize;
    public bool SendToScarif => _telemetryPageSendToScarif;
    public bool EncryptScarifFile => _telemetryPageEncrypt;
    public int ScarifSendIntervalMinutes => _telemetryPageSendIntervalMinutes;
    public string TelemetryDirectoryPath => _telemetryDirectoryPath;
    public string LogiHostId => LpsSession.HostId;
    public string OsVersion => LpsSession.OsVersion;

    public bool IsEnabled { get; private set; } = false;
    public bool PersonalDataConsent { get; private set; } = false;

    /// <summary>
    /// The private constructor runs on first access of Instance, reading settings and starting the
    /// timer once per process.
    /// </summary>
    private static readonly Lazy<ScarifTelemetry> _instance = new Lazy<ScarifTelemetry>(() => new ScarifTelemetry());

    /// <summary>
    /// Used as a case-insensitive set of event ids; the byte value carries nothing and entries live
    /// only in memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte>
        _sentDailyUsageReports = new ConcurrentDictionary<string, byte>(StringExtensions.StringComparerNoCase);

    /// <summary>
    /// If a settings read throws, later readonly fields keep their defaults (0, false or null) and
    /// IsEnabled stays false.
    /// </summary>
    private ScarifTelemetry()
    {
      try
      {
        Tracer.Trace("ScarifTelemetry: Getting initial values");
        _telemetryPageBufferSize = ZalbevanSettings.Instance.Get("TelemetryPageBufferSize", 50, "ScarifTelemetry");
        _telemetryPageSendToScarif = ZalbevanSettings.Instance.Get("TelemetryPageSendToScarif", true, "ScarifTelemetry");
        _telemetryDirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), "TelemetryBatches");
        _telemetryPageEncrypt = ZalbevanSettings.Instance.Get("TelemetryPageEncrypt", true, "ScarifTelemetry");
        // One value serves as both due time and period, so with the default of 20 the first save
        // is 20 minutes after construction and then every 20 minutes.
        _telemetryPageSendIntervalMinutes = ZalbevanSettings.Instance.Get("TelemetryPageSendIntervalMIns", 20, "ScarifTelemetry");
        _enableTelemetry = ZalbevanSettings.Instance.Get(EnableTelemetryKey, true);
        _enableTelemetryOptionsPlus = ZalbevanSettings.Instance.Get(EnableTelemetryOptionsPlusKey, true);
        _batchSaveTimer = new Timer(SaveBufferToFile, null, TimeSpan.FromMinutes(ScarifSendIntervalMinutes), TimeSpan.FromMinutes(ScarifSendIntervalMinutes));
      }
      catch (Exception ex)
      {
        IsEnabled = false;
        Tracer.Error(ex, "ScarifTelemetry: Exception while trying to init ScarifTelemetry");
      }
    }

    public void InitializeTelemetry()
    {
      try
      {
        Tracer.Trace("ScarifTelemetry: Initializing telemetry");
        // Every batch header carries LogiHostId, so without a host id no batch is created and
        // telemetry stays off.
        if (string.IsNullOrEmpty(LpsSession.HostId))
        {
          Tracer.Trace($"ScarifTelemetry: HostId is not available, cannot initialize telemetry");
          IsEnabled = false;
          return;
        }

        if (!IoHelpers.EnsureDirectoryExists(TelemetryDirectoryPath))
        {
          Tracer.Trace($"ScarifTelemetry: Failed to create directory: {TelemetryDirectoryPath}");
          IsEnabled = false;
          return;
        }

        Tracer.Trace($"ScarifTelemetry: Host id is: {LogiHostId}");
        Tracer.Trace($"ScarifTelemetry: OS version is: {OsVersion}");
        // InitBatch runs after this so the header's TelemetryEnabled records the IsEnabled value
        // current at that point.
        SetCorrectTelemetryState();
        PersonalDataConsent = ZalbevanSettings.Instance.Get("PersonalDataConsent", false);
        Tracer.Trace($"ScarifTelemetry: Personal data consent: {PersonalDataConsent}");
        InitBatch();
        Tracer.Trace("ScarifTelemetry: Telemetry initialized");
      }
      catch (Exception ex)
      {
        IsEnabled = false;
        Tracer.Error(ex, "ScarifTelemetry: Exception while trying to initialize telemetry");
      }
    }

    /// <summary>
    /// Each application type has its own persisted flag. After storing it, the state is recomputed,
    /// and only a real change triggers work. When enabling, a new batch is made first so the
    /// state-change event lands in a batch whose header says enabled. When disabling, the event is
    /// appended to the existing batch before that batch is queued and written, so the switch-off
    /// itself is saved. Returns the resulting IsEnabled.
    /// </summary>
    public bool EnableTelemetry(ConfigurationWindowType applicationType, bool enable)
    {
      Tracer.Trace($"ScarifTelemetry: Enable telemetry: {enable}, application type: {applicationType}");
      if (applicationType == ConfigurationWindowType.Zalbevan)
      {
        _enableTelemetry = enable;
        ZalbevanSettings.Instance.Set(EnableTelemetryKey, _enableTelemetry);
      }
      else if (applicationType == ConfigurationWindowType.OptionsPlus)
      {
        _enableTelemetryOptionsPlus = enable;
        ZalbevanSettings.Instance.Set(EnableTelemetryOptionsPlusKey, _enableTelemetryOptionsPlus);
      }
      else
      {
        // Any other type throws before any flag or state is touched.
        throw new NotSupportedException($"ScarifTelemetry: Unsupported application type: {applicationType}");
      }

      var isPreviousEnabled = IsEnabled;
      SetCorrectTelemetryState();
      if (IsEnabled != isPreviousEnabled)
      {
        if (IsEnabled)
        {
          InitBatch();
          AddAnalyticStateChangedEvent();
        }
        else
        {
          AddAnalyticStateChangedEvent();
          SaveBufferToFile(null);
        }
      }

      return IsEnabled;
    }


    /// <summary>
    /// Replaces the current batch outright, so callers that must keep earlier events enqueue it
    /// first, as EnqueueCurrentBatch does. The timestamp format uses FFF, which drops trailing
    /// zeros of the fraction, and a literal Z because UtcNow is used.
    /// </summary>
    private void InitBatch()
    {
      lock (_currentBatchLock)
      {
        _currentJsonEventBatch = new JObject()
        {
            { "Domain", "Zalbevan" },
            { "MediaType", "Consumer" },
            { "ProductVersion", Helpers.ZalbevanSoftwareVersion },
            { "LogiHostId", LogiHostId },
            {  "OSName", Helpers.GetOperatingSystem().ToString().ToLower() },
            {  "OSVersion", OsVersion },
            {  "OSBitness", Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits" },
            {  "TelemetryEnabled", IsEnabled },
            {  "OSLanguage", Thread.CurrentThread.CurrentCulture.Name },
            {  "Region", ZalbevanSettings.Instance.Get("SystemCountry", string.Empty).Trim() },
            {  "BatchCreationUTCDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.FFFZ") }
        };
        // TryGetCurrentBatchEvents relies on this key holding a JArray; without it every event
        // would be dropped.
        _currentJsonEventBatch["Events"] = new JArray();
      }
    }

    /// <summary>
    /// Appends directly, bypassing CanTrackEvent and the buffer-size check, so the change is
    /// recorded whether telemetry was just turned on or off; Enable is written as 1 or 0.
    /// </summary>
    private void AddAnalyticStateChangedEvent()
    {
      lock (_currentBatchLock)
      {
        if (!TryGetCurrentBatchEvents(out var eventsArray))
        {
          return;
        }

        var jsonEvent = new JObject()
        {
            { "EventCategory", ScarifTelemetryEventCategory.Product.ToString() },
            { "EventName", ScarifTelemetryEventId.AnalyticsStateChanged.ToString() },
            { "UTCDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.FFFZ") },
            { "LogiClientId", LpsSession.SessionId },
            { "Enable", IsEnabled ? 1 : 0 }
        };
        eventsArray.Add(jsonEvent);
      }
    }

    public void SetPersonalDataConsent(bool set)
    {
      Tracer.Trace($"ScarifTelemetry: Set personal data consent to: {set}");
      PersonalDataConsent = set;
      ZalbevanSettings.Instance.Set("PersonalDataConsent", PersonalDataConsent);
    }

    /// <summary>
    /// Maps a device type to a fixed four-character id and returns null for any type not listed, so
    /// callers must handle null.
    /// </summary>
    public static string GetDeviceHexIdString(DeviceType deviceType)
    {
      switch (deviceType)
      {
        case DeviceType.CreatorCI:
          return "0004";
        case DeviceType.ZalbevanCt:
          return "0007";
        case DeviceType.Original:
          return "0001";
        case DeviceType.Revised:
          return "0002";
        case DeviceType.ZalbevanLive:
          return "0003";
        case DeviceType.ZalbevanLiveS:
          return "0006";
        case DeviceType.IxtelinStreamController:
          return "0C5E";
        case DeviceType.IxtelinStreamControllerX:
          return "0D06";
        default:
          return null;
      }
    }

    /// <summary>
    /// Matches only PluginUserFeedback, case-insensitively; such events pass CanTrackEvent even
    /// while IsEnabled is false.
    /// </summary>
    public static bool IsEventUnconsented(string eventName)
    {
      return ScarifTelemetryEventId.PluginUserFeedback.ToString().EqualsNoCase(eventName);
    }

    /// <summary>
    /// Used both as the timer callback and directly; state is ignored. If the directory cannot be
    /// made, telemetry is turned off and the current batch stays in memory. The write runs on a
    /// long-running task, so neither the timer thread nor TrackEventInternal, which calls this
    /// while holding _currentBatchLock, waits on disk. The lock is reentrant, so the nested lock in
    /// EnqueueCurrentBatch succeeds on the same thread.
    /// </summary>
    public void SaveBufferToFile(object state)
    {
      if (!IoHelpers.EnsureDirectoryExists(TelemetryDirectoryPath))
      {
        Tracer.Trace($"ScarifTelemetry: Failed to create directory: {TelemetryDirectoryPath}");
        IsEnabled = false;
        return;
      }

      EnqueueCurrentBatch();
      // The count is a snapshot; a task may start after another drain has taken the batches, and
      // its loop then ends at once.
      if (_jsonEventBatches.Count > 0)
      {
        Helpers.StartNewTask(() => SaveToFile(), TaskCreationOptions.LongRunning);
      }
    }

    /// <summary>
    /// Each batch gets up to three write attempts, each under a fresh GUID name. The data is
    /// written as .json.tmp and then moved to .json, so only a fully written file carries the .json
    /// name. Several drains may run at once, from tasks and Flush, and the concurrent queue gives
    /// each batch to only one of them.
    /// </summary>
    public void SaveToFile()
    {
      // Failed batches are collected and queued again only after the loop, since enqueuing inside
      // it would let TryDequeue take them straight back and never finish.
      var failedBatches = new List<JObject>();
      while (_jsonEventBatches.TryDequeue(out var batch))
      {
        int retries = 3;
        bool saved = false;

        while (!saved && retries > 0)
        {
          try
          {
            var json = batch.ToString();
            var fileName = $"{Guid.NewGuid()}.json.tmp";
            var filePath = Path.Combine(TelemetryDirectoryPath, fileName);
            if (EncryptScarifFile)
            {
              SimpleEncryption.WriteToFile(json, filePath, 10001);
            }
            else
            {
              File.WriteAllText(filePath, json);
            }
            IoHelpers.MoveFile(filePath, filePath.Replace(".json.tmp", ".json"), true);
            Tracer.Trace($"ScarifTelemetry: Saved batch to file: {filePath}");
            saved = true;
          }
          catch (Exception ex)
          {
            retries--;
            if (retries == 0)
            {
              Tracer.Error(ex, "ScarifTelemetry: Failed to save batch to file after 3 retries, dropping batch.");
            }
            else
            {
              Tracer.Warning($"ScarifTelemetry: Failed to save batch to file, retries left: {retries}");
            }
          }
        }
        if (!saved)
        {
          failedBatches.Add(batch);
        }
      }

      foreach (var failedBatch in failedBatches)
      {
        _jsonEventBatches.Enqueue(failedBatch);
      }
    }

    /// <summary>
    /// Unlike SaveBufferToFile, this writes synchronously on the calling thread and skips the
    /// directory check. While disabled, the batch is written only if BatchContainsUnconsentedEvents
    /// reports true.
    /// </summary>
    public void Flush()
    {
      try
      {
        if (IsEnabled || BatchContainsUnconsentedEvents())
        {
          EnqueueCurrentBatch();
          SaveToFile();
        }
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "CPS Telemetry: Exception while flushing telemetry data");
      }
    }

    /// <summary>
    /// Reads every public readable, non-indexed instance property and stores its ToString value,
    /// with null values kept as null. With prefix "Dev", a property Name becomes "DevName", while
    /// DeviceId already starts with the prefix, case-insensitively, and stays "DeviceId". A null
    /// propertiesObject throws here and is caught and traced.
    /// </summary>
    public void TrackObjectEvent(
       ScarifTelemetryEventCategory telemetryEventCategory,
       ScarifTelemetryEventId telemetryEventId,
       object propertiesObject,
       string prefix = null)
    {
      try
      {
        if (!CanTrackEvent(telemetryEventId.ToString()))
        {
          return;
        }
        var properties = new Dictionary<string, string>();
        PropertyInfo[] objectProperties = propertiesObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        for (int i = 0; i < objectProperties.Length; i++)
        {
          PropertyInfo objectProperty = objectProperties[i];
          if (!objectProperty.CanRead || objectProperty.GetIndexParameters().Length != 0)
          {
            continue;
          }
          var propName = string.IsNullOrEmpty(prefix) || objectProperty.Name.StartsWithNoCase(prefix) ? objectProperty.Name : prefix + objectProperty.Name;
          properties[propName] = objectProperty.GetValue(propertiesObject, null)?.ToString();
        }

        TrackEvent(telemetryEventCategory, telemetryEventId, properties);
      }
      catch (Exception e)
      {
        Tracer.Error(e, "CPS Telemetry: Exception while tracking an event");
      }
    }

    public void TrackEvent(ScarifTelemetryEventCategory telemetryEventCategory,
      ScarifTelemetryEventId telemetryEventId,
      IDictionary<string, string> properties = null,
      IDictionary<string, int> numericProperties = null,
      IDictionary<string, JObject> jobjectProperties = null,
      IDictionary<string, double> metrics = null)
    {
      try
      {
        // Checked again at each layer; the enums are turned into their names so the string
        // overload can be called.
        if (!CanTrackEvent(telemetryEventId.ToString()))
        {
          return;
        }
        TrackEvent(telemetryEventCategory.ToString(), telemetryEventId.ToString(), properties, numericProperties, jobjectProperties, metrics);
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "CPS Telemetry: Exception while tracking an event");
      }
    }

    public void TrackEvent(string telemetryEventCategory,
      string telemetryEventId,
      IDictionary<string, string> properties = null,
      IDictionary<string, int> numericProperties = null,
      IDictionary<string, JObject> jobjectProperties = null,
      IDictionary<string, double> metrics = null)
    {
      try
      {
        if (!CanTrackEvent(telemetryEventId))
        {
          return;
        }
        string key = "ApplicationName";
        string value;
        // An ApplicationName key that is present with a null value drops the whole event; an
        // absent key or a non-null value lets it through.
        if (properties != null && properties.TryGetValue(key, out value) && value == null)
        {
          return;
        }
        TrackEventInternal(telemetryEventCategory, telemetryEventId, properties, numericProperties, jobjectProperties, metrics);
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "CPS Telemetry: Exception while tracking an event");
      }
    }

    /// <summary>
    /// Does not call CanTrackEvent itself; it needs only an existing batch. Maps are applied in the
    /// order properties, numeric, JObject, metrics, so a later map overwrites an earlier one on the
    /// same key. Any of them can also replace a base field: a property named "UTCDate" replaces the
    /// timestamp.
    /// </summary>
    public void TrackEventInternal(
       string eventCategory,
       string eventId,
       IDictionary<string, string> properties,
       IDictionary<string, int> numericProperties,
       IDictionary<string, JObject> jobjectProperties,
       IDictionary<string, double> metrics)
    {
      try
      {
        lock (_currentBatchLock)
        {
          if (!TryGetCurrentBatchEvents(out var eventsArray))
          {
            return;
          }

          var jsonEvent = new JObject()
          {
              { "EventCategory", eventCategory },
              { "EventName", eventId },
              { "UTCDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.FFFZ") },
              { "LogiClientId", LpsSession.SessionId }
          };


          if (properties != null)
          {
            if (properties.Count > 0)
            {
              foreach (var property in properties)
              {
                jsonEvent[property.Key] = property.Value;
              }
            }
          }

          if (numericProperties != null && numericProperties.Count > 0)
          {
            foreach (var property in numericProperties)
            {
              jsonEvent[property.Key] = property.Value;
            }
          }

          if (jobjectProperties != null && jobjectProperties.Count > 0)
          {
            foreach (var property in jobjectProperties)
            {
              jsonEvent[property.Key] = property.Value;
            }
          }

          if (metrics != null && metrics.Count > 0)
          {
            foreach (var property in metrics)
            {
              jsonEvent[property.Key] = property.Value;
            }
          }
          eventsArray.Add(jsonEvent);

          // With the default size of 50, the 50th event queues and replaces the batch, a task
          // writes it, and the timer restarts a full interval. A size of zero or less makes every
          // event start a save.
          if (eventsArray.Count >= ScarifBufferSize)
          {
            SaveBufferToFile(null);
            ResetTimer();
          }
        }
      }
      catch (Exception ex)
      {
        Tracer.Error(ex, "CPS Telemetry: Exception while tracking an event");
      }
    }

    /// <summary>
    /// Only non-empty batches are queued, so a batch holding just a header is never written.
    /// Enqueue and InitBatch share one lock, so no event can land in a batch that is already
    /// queued.
    /// </summary>
    private void EnqueueCurrentBatch()
    {
      lock (_currentBatchLock)
      {
        if (TryGetCurrentBatchEvents(out var jsonEvents) && jsonEvents.Count > 0)
        {
          _jsonEventBatches.Enqueue(_currentJsonEventBatch);
          InitBatch();
        }
      }
    }

    private void ResetTimer()
    {
      _batchSaveTimer.Change(TimeSpan.FromMinutes(ScarifSendIntervalMinutes), TimeSpan.FromMinutes(ScarifSendIntervalMinutes));
    }

    private bool CanTrackEvent(string eventName)
    {
      return IsEnabled || IsEventUnconsented(eventName);
    }

    /// <summary>
    /// Returns false before InitBatch has run, since the null-conditional leaves the array null.
    /// </summary>
    private bool TryGetCurrentBatchEvents(out JArray eventsArray)
    {
      eventsArray = _currentJsonEventBatch?["Events"] as JArray;
      return eventsArray != null;
    }

    /// <summary>
    /// The first call for an id, compared case-insensitively, returns true and marks it; every
    /// later call for that id returns false for the life of the process.
    /// </summary>
    public bool CanSendDailyUsageReport(string eventId)
    {
      if (_sentDailyUsageReports.ContainsKey(eventId))
      {
        return false;
      }
      _sentDailyUsageReports[eventId] = default(byte);
      return true;
    }

    /// <summary>
    /// Rating is added as a numeric property, and the Screen value appends the plugin name to a
    /// fixed base path. The event id is the one IsEventUnconsented matches, and the event is
    /// flushed right after tracking rather than waiting for the buffer or timer.
    /// </summary>
    public void SendPluginUserFeedback(string pluginName, int rating, string comment, string trigger)
    {
      var url = "https://support.example/feedback";
      var feedbackEvent = this.CreateEvent(
        ScarifTelemetryEventCategory.UserAction,
        ScarifTelemetryEventId.PluginUserFeedback);
      feedbackEvent
        .AddNumericProperty("Rating", rating)
        .AddProperty("ReviewText", comment)
        .AddProperty("TriggerType", trigger)
        .AddProperty("Screen", $"{url}/{pluginName}");
      feedbackEvent.Track();
      feedbackEvent.Flush();
    }


  }
}
