/*
 * Holds one process-wide host ID and OS version string, which stay null until Initialize reads
 * them through the supplied native methods.
 */
using System;
using Zalbevan.PlatformSharedApi;

namespace Zalbevan
{
    public class PlatformTelemetryInfo
    {
        private static readonly Lazy<PlatformTelemetryInfo> _lazy = new Lazy<PlatformTelemetryInfo>(() => new PlatformTelemetryInfo());
        public static PlatformTelemetryInfo Instance { get { return _lazy.Value; } }

        public String LogiHostId { get; private set; }
        public String OsVersion { get; private set; }

        private PlatformTelemetryInfo() { }

        /// <summary>
        /// Calling this again overwrites both values with fresh native results.
        /// </summary>
        public void Initialize(INativeMethods nativeMethods)
        {
            LogiHostId = nativeMethods.GetHostId();
            OsVersion = nativeMethods.GetOperatingSystemVersion().ToString();
        }
    }
}
