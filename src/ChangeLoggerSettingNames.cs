namespace Zalbevan
{
    using System;

    /// <summary>Where the minidump upload limits are kept (UploadHelpers.UploadSettings.Load).</summary>
    public static class ChangeLoggerConfigurationLoader
    {
        public const String LoaderSettingsSection = "Service";
    }

    /// <summary>Names of the minidump upload limits in the Service section.</summary>
    public static class ChangeLoggerSettingNames
    {
        public const String MaxRawBytes = "MinidumpMaxRawBytes";

        public const String MaxAttemptsPerStartup = "MinidumpMaxAttemptsPerStartup";

        public const String MaxAttemptsPerDay = "MinidumpMaxAttemptsPerDay";

        public const String MaxStartupSeconds = "MinidumpMaxStartupSeconds";

        public const String HttpTimeoutSeconds = "MinidumpHttpTimeoutSeconds";

        public const String MaxDiscoveryCount = "MinidumpMaxDiscoveryCount";

        public const String MaxRetryAttempts = "MinidumpMaxRetryAttempts";

        public const String RetryDelayMinutes = "MinidumpRetryDelayMinutes";
    }
}
