/*
 * Holds process-wide session facts in static properties: a session id created once, the OS version
 * from the first Initialize call, and a host id that stays at the UnknownHostId sentinel until a
 * non-empty value arrives.
 */
namespace Zalbevan.Service
{
    using System;

    public static class LpsSession
    {
        // ------------------------------------------------------------
        #region Public Const

        public const String UnknownHostId = "0000000000000000000000000000000000000000000000000000000000000000";

        #endregion

        // ------------------------------------------------------------

        #region Public Properties

        public static Boolean IsInitialized { get; private set; }

        public static String SessionId { get; private set; }

        public static String HostId { get; private set; } = UnknownHostId;

        public static String OsVersion { get; private set; }

        #endregion

        // ------------------------------------------------------------
        #region Public Methods

        public static void Initialize(String hostId, String osVersion)
        {
            // Repeat calls keep the first session id and OS version; only the host id below can
            // still change.
            if(IsInitialized == false)
            {
                var uuid = Guid.NewGuid();
                SessionId = uuid.ToString();
                OsVersion = osVersion ?? String.Empty;

                IsInitialized = true;
            }
            // The first non-empty host id wins; later calls cannot replace it once it leaves the
            // sentinel.
            if (HostId == UnknownHostId && String.IsNullOrEmpty(hostId) == false)
            {
                HostId = hostId;
            }
        }

        #endregion

        // ------------------------------------------------------------
    }
}
