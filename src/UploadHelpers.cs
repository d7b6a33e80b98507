/*
 * Supports uploading to a Sentry envelope endpoint. UploadSettings reads upload limits from the
 * settings store and clamps them. UploadClient builds the envelope URL from a DSN, sizes request
 * timeouts from payload size, and turns HTTP responses into failure outcomes with any retry delay.
 * The remaining types are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Zalbevan;

internal static partial class UploadHelpers
{
    /// <summary>
    /// Property initializers give the defaults when an instance is built directly, while Load
    /// replaces each one with a configured, clamped value.
    /// </summary>
    internal sealed class UploadSettings
    {
        public const long RawBytesCeiling = 20L * 1024 * 1024;
        public const long RawBytesBudget = 20L * 1024 * 1024;
        public const int DefaultUploadsPerDay = 5;
        public const int MinimumRetryBudget = 2;
        public const int UploadsPerStartupCeiling = 15;
        public const int DefaultRetryAttempts = 10;
        public const int RawBytesParseCeiling = 120;
        public const long LargeFileThreshold = 128L * 1024;
        public const int DefaultStartupSeconds = 20;
        public const int ShortRetryCount = 3;
        public const int DiscoveryCeiling = 15;

        public long MaxRawBytes { get; set; } = 20L * 1024 * 1024;
        public int MaxUploadsPerStartup { get; set; } = 5;
        public int MaxUploadsPerDay { get; set; } = 2;
        public int MaxStartupSeconds { get; set; } = 15;
        public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public int MaxDiscoveryCount { get; set; } = 120;
        public int MaxRetryAttempts { get; set; } = 3;
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Reads each limit from the loader section, falling back to the given default, then clamps
        /// it to a fixed range. A configured MaxAttemptsPerDay of 500 becomes 120, while 0 stays 0
        /// because that range starts at zero. Timeouts and delays are converted from whole seconds
        /// or minutes.
        /// </summary>
        public static UploadSettings Load()
        {
            var settings = ZalbevanSettings.Instance;
            const string section = ChangeLoggerConfigurationLoader.LoaderSettingsSection;

            return new UploadSettings
            {
                MaxRawBytes = ParseMaxRawBytes(settings.Get(ChangeLoggerSettingNames.MaxRawBytes, (string?)null, section)),
                MaxUploadsPerStartup = Math.Clamp(settings.Get(ChangeLoggerSettingNames.MaxAttemptsPerStartup, 5, section), 1, 10),
                MaxUploadsPerDay = Math.Clamp(settings.Get(ChangeLoggerSettingNames.MaxAttemptsPerDay, 2, section), 0, 120),
                MaxStartupSeconds = Math.Clamp(settings.Get(ChangeLoggerSettingNames.MaxStartupSeconds, 15, section), 1, 26),
                HttpTimeout = TimeSpan.FromSeconds(Math.Clamp(settings.Get(ChangeLoggerSettingNames.HttpTimeoutSeconds, 10, section), 1, 118)),
                MaxDiscoveryCount = Math.Clamp(settings.Get(ChangeLoggerSettingNames.MaxDiscoveryCount, 120, section), 1, 29),
                MaxRetryAttempts = Math.Clamp(settings.Get(ChangeLoggerSettingNames.MaxRetryAttempts, 3, section), 1, 10),
                RetryDelay = TimeSpan.FromMinutes(Math.Clamp(settings.Get(ChangeLoggerSettingNames.RetryDelayMinutes, 15, section), 1, 119)),
            };
        }

        /// <summary>
        /// Parses with invariant culture, so locale settings do not change the result. Null or
        /// unparsable text falls back to 20 MiB, and other values are clamped to 1 through
        /// RawBytesCeiling, so "0" gives 1 and "999999999" gives 20971520.
        /// </summary>
        internal static long ParseMaxRawBytes(string? value)
        {
            if (!long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var configuredValue))
            {
                return 20L * 1024 * 1024;
            }

            return Math.Clamp(configuredValue, 1, RawBytesCeiling);
        }
    }

    internal enum FailureOutcome
    {
        Success,
        ClientFailure,
        RateLimited,
        ServerFailure,
    }

    internal sealed class UploadFailure
    {
        public FailureOutcome Outcome { get; set; }
        public HttpStatusCode? StatusCode { get; set; }
        public TimeSpan? RetryAfter { get; set; }
    }

    internal sealed class EventMetadata
    {
        public string? EventId { get; set; }
        public string? Release { get; set; }
        public string? Environment { get; set; }
        public string? UserId { get; set; }
        public Dictionary<string, string>? Tags { get; set; }
    }

    internal sealed partial class UploadClient
    {
        private readonly HttpClient httpClient;
        private readonly Uri endpoint;
        private readonly TimeSpan timeout;

        public UploadClient(HttpClient httpClient, Uri endpoint, TimeSpan? timeout = null)
        {
            this.httpClient = httpClient;
            this.endpoint = endpoint;
            // A missing timeout defaults to 10 seconds.
            this.timeout = timeout ?? TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// The last path segment is the project ID, and earlier segments become a base path. The
        /// user-info text before the first colon becomes sentry_key, and a default port is left
        /// out. A path of /sub/42 yields /sub/api/42/envelope/, while an empty path throws
        /// FormatException.
        /// </summary>
        public static Uri CreateEndpoint(string storeUrl)
        {
            var uri = new Uri(storeUrl);
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                throw new FormatException("Sentry DSN path is missing the project ID.");
            }

            var projectId = segments[^1];
            var basePath = segments.Length > 1 ? "/" + string.Join('/', segments.Take(segments.Length - 1)) : "";
            var sentryKey = uri.UserInfo.Split(':')[0];
            var builder = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
            {
                Path = basePath + "/api/" + projectId + "/envelope/",
                Query = "sentry_key=" + Uri.EscapeDataString(sentryKey)
            };
            return builder.Uri;
        }

        /// <summary>
        /// Allows about one second per 32 KiB of payload, never less than the configured timeout
        /// capped at 20 seconds and never more than 20 seconds. With 10 seconds configured, 100,000
        /// bytes asks for about 3.05 s and gets 10 s, while 1,048,576 bytes asks for 32 s and gets
        /// 20 s.
        /// </summary>
        internal static TimeSpan GetUploadTimeout(long rawBytes, TimeSpan configuredTimeout)
        {
            const double maximumSeconds = 20;
            var maximum = Math.Min(configuredTimeout.TotalSeconds, maximumSeconds);

            var requestedSeconds = Math.Max(0L, rawBytes) / 32768.0;
            return TimeSpan.FromSeconds(Math.Clamp(requestedSeconds, maximum, maximumSeconds));
        }

        /// <summary>
        /// A relative delay takes precedence. An absolute date becomes the time left from now,
        /// floored at zero once it has passed, and a missing header or value gives null.
        /// </summary>
        internal static TimeSpan? GetRetryAfter(System.Net.Http.Headers.RetryConditionHeaderValue? value)
        {
            if (value is null)
            {
                return null;
            }

            if (value.Delta.HasValue)
            {
                return value.Delta.Value;
            }

            if (value.Date is { } date)
            {
                var delay = date - DateTimeOffset.UtcNow;
                return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
            }

            return null;
        }

        /// <summary>
        /// Status 429 is RateLimited, 522 or any code of 500 and above is ServerFailure, and every
        /// other code is ClientFailure. The status and the delay from GetRateLimitDelay are kept
        /// alongside the outcome.
        /// </summary>
        internal static UploadFailure ClassifyFailure(HttpResponseMessage response)
        {
            var outcome = response.StatusCode switch
            {
                HttpStatusCode.TooManyRequests => FailureOutcome.RateLimited,
                var status when status == (HttpStatusCode)522 || (int)status >= 500 => FailureOutcome.ServerFailure,
                _ => FailureOutcome.ClientFailure,
            };
            return new UploadFailure
            {
                Outcome = outcome,
                StatusCode = response.StatusCode,
                RetryAfter = GetRateLimitDelay(response),
            };
        }
    }
}
