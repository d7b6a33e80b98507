// CrashReporter.cs
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Zalbevan
{
    internal static partial class CrashReporting
    {
        /// <summary>
        /// Load builds an instance from ZalbevanSettings; a new instance keeps the property
        /// initializers below.
        /// </summary>
        internal sealed class CrashReportConfiguration
        {
            /// <summary>
            /// 20 MiB is 20,971,520 bytes; ParseMaxRawBytes never returns more than this.
            /// </summary>
            public const Int64 DefaultMaxRawBytes = 20L * 1024L * 1024L;
            public const Int64 DefaultMaxTransferBytes = 20L * 1024L * 1024L;
            public const Int32 HardMaxUploadsPerDay = 5;
            public const Int32 HardMaxUploadsPerStartup = 2;
            public const Int32 HardMaxDiscoveryCount = 15;
            public const Int32 HardMaxUploadsPerSession = 10;
            public const Int32 HardMaxStartupSeconds = 120;
            public const Int64 MinimumMaxRawBytes = 128L * 1024L;
            public const Int32 HardMaxRetryAttempts = 20;
            public const Int32 DefaultMaxRetryAttempts = 3;
            public const Int32 DefaultRetryDelayMinutes = 15;
            public Int64 MaxRawBytes { get; set; } = DefaultMaxRawBytes;
            public Int32 MaxUploadsPerStartup { get; set; } = 5;
            public Int32 MaxUploadsPerDay { get; set; } = 2;
            public Int32 MaxStartupSeconds { get; set; } = 15;
            public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(15);

            public Int32 MaxDiscoveryCount { get; set; } = 5;
            public Int32 MaxRetryAttempts { get; set; } = 3;

            public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(15);

            /// <summary>
            /// Each value is read under a "CrashReporter." key with an in-code fallback, then
            /// clamped. For example, MaxUploadsPerDay 9 becomes 5 (0 is allowed), and
            /// HttpTimeoutSeconds 300 becomes 120 seconds.
            /// </summary>
            public static CrashReportConfiguration Load()
            {
                var settings = ZalbevanSettings.Instance;
                const String section = "CrashReporter";

                return new CrashReportConfiguration
                {
                    MaxRawBytes = ParseMaxRawBytes(settings.Get("CrashReporter.MaxRawBytes", (String)null, section)),
                    MaxUploadsPerStartup = Math.Clamp(settings.Get("CrashReporter.MaxUploadsPerStartup", 5, section), 1, 15),
                    MaxUploadsPerDay = Math.Clamp(settings.Get("CrashReporter.MaxUploadsPerDay", 2, section), 0, 5),
                    MaxStartupSeconds = Math.Clamp(settings.Get("CrashReporter.MaxStartupSeconds", 15, section), 1, 120),
                    HttpTimeout = TimeSpan.FromSeconds(Math.Clamp(settings.Get("CrashReporter.HttpTimeoutSeconds", 15, section), 1, 120)),
                    MaxDiscoveryCount = Math.Clamp(settings.Get("CrashReporter.MaxDiscoveryCount", 5, section), 1, 15),
                    MaxRetryAttempts = Math.Clamp(settings.Get("CrashReporter.MaxRetryAttempts", 3, section), 1, 15),
                    RetryDelay = TimeSpan.FromMinutes(Math.Clamp(settings.Get("CrashReporter.RetryDelayMinutes", 15, section), 1, 120)),
                };
            }

            /// <summary>
            /// A null or non-numeric value gives the default. Zero or a negative number gives 1,
            /// and 50000000 is cut to 20971520.
            /// </summary>
            internal static Int64 ParseMaxRawBytes(String value)
            {
                if (!Int64.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
                {
                    return DefaultMaxRawBytes;
                }

                return Math.Clamp(result, 1L, DefaultMaxRawBytes);
            }
        }

        /// <summary>
        /// ClassifyFailure assigns Deferred, Transient and Rejected from the HTTP status.
        /// </summary>
        internal enum CrashReportUploadOutcome
        {
            Uploaded,
            Rejected,
            Deferred,
            Transient,
        }

        internal sealed class CrashReportUploadResult
        {
            public CrashReportUploadOutcome Outcome { get; set; }

            public HttpStatusCode? StatusCode { get; set; }
            public TimeSpan? RetryAfter { get; set; }
        }

        internal sealed class CrashReportUploadInfo
        {
            public String EventId { get; set; }
            public String Release { get; set; }
            public String Environment { get; set; }
            public String UserId { get; set; }
            public Dictionary<String, String> Tags { get; set; }
        }

        internal sealed partial class CrashReportUploader
        {
            private readonly HttpClient _httpClient;
            private readonly Uri _endpoint;
            private readonly TimeSpan _httpTimeout;

            public CrashReportUploader(HttpClient httpClient, Uri endpoint, TimeSpan? httpTimeout = null)
            {
                this._httpClient = httpClient;
                this._endpoint = endpoint;
                // A null timeout falls back to 15 seconds, the same default as
                // CrashReportConfiguration.HttpTimeout.
                this._httpTimeout = httpTimeout ?? TimeSpan.FromSeconds(15);
            }

            /// <summary>
            /// The last path segment is the account, and any earlier segments stay as a prefix, so
            /// "/a/b/acct" becomes "/a/b/api/acct/envelope". The part of the user info before ':'
            /// goes into the apiKey query. A default port is dropped, and a malformed string makes
            /// the Uri constructor throw.
            /// </summary>
            public static Uri CreateEndpoint(String endpoint)
            {
                var uri = new Uri(endpoint);
                var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0)
                {
                    throw new FormatException("Crash report endpoint must contain an account name");
                }

                var account = segments[^1];
                var apiKey = uri.UserInfo.Split(':')[0];
                var path = segments.Length > 1 ? "/" + String.Join("/", segments.Take(segments.Length - 1)) : "";

                return new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
                {
                    Path = path + "/api/" + account + "/envelope",
                    Query = "apiKey=" + Uri.EscapeDataString(apiKey),
                }.Uri;
            }

            /// <summary>
            /// The expected time is the byte count divided by 128 KiB per second, clamped between
            /// min(httpTimeout, 120 s) and 120 s. With a 15 s timeout, 1 MiB (8 s) rises to 15 s,
            /// 10 MiB gives 80 s, and 20 MiB (160 s) is capped at 120 s.
            /// </summary>
            internal static TimeSpan GetUploadTimeout(Int64 byteCount, TimeSpan httpTimeout)
            {
                const Double hardLimitSeconds = 120.0;
                const Double minimumUploadBytesPerSecond = 128D * 1024D;
                // Taking the minimum keeps the clamp's lower bound at or below its upper bound,
                // which Math.Clamp requires.
                var hardLimitForThisAttempt = Math.Min(httpTimeout.TotalSeconds, hardLimitSeconds);
                return TimeSpan.FromSeconds(Math.Clamp(Math.Max(0L, byteCount) / minimumUploadBytesPerSecond, hardLimitForThisAttempt, hardLimitSeconds));
            }

            /// <summary>
            /// A delta wins over a date. A date becomes the time remaining, floored at zero for
            /// past dates, and a null header or one with neither part gives null.
            /// </summary>
            internal static TimeSpan? GetRetryAfter(RetryConditionHeaderValue value)
            {
                if (value?.Delta is TimeSpan delta)
                {
                    return delta;
                }

                if (value?.Date is DateTimeOffset date)
                {
                    var remaining = date - DateTimeOffset.UtcNow;
                    return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
                }

                return null;
            }

            internal static CrashReportUploadResult ClassifyFailure(HttpResponseMessage response)
            {
                // 429 gives Deferred, 408 and any 5xx give Transient, and everything else, such as
                // 404, gives Rejected.
                var outcome = ((Int32)response.StatusCode) switch
                {
                    429 => CrashReportUploadOutcome.Deferred,
                    408 or >= 500 => CrashReportUploadOutcome.Transient,
                    _ => CrashReportUploadOutcome.Rejected,
                };

                return new CrashReportUploadResult
                {
                    Outcome = outcome,
                    StatusCode = response.StatusCode,
                    RetryAfter = UploadHelpers.UploadClient.GetRateLimitDelay(response),
                };
            }
        }
    }
}
