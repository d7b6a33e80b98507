/*
 * Keeps process-wide session values. The first Initialize call fixes a new GUID session id and the
 * OS version. A later call can still fill in the host id while it holds the UnknownHostId
 * placeholder.
 */
namespace Zalbevan
{
    using System;

    public static class LpsSession
    {
        public const String UnknownHostId = "0000000000000000000000000000000000000000000000000000000000000000";

        public static Boolean IsInitialized { get; private set; }

        public static String SessionId { get; private set; }

        public static String HostId { get; private set; } = UnknownHostId;


        public static String OsVersion { get; private set; }

        /// <summary>
        /// Initialize the session once
        /// </summary>
        public static void Initialize(String hostId, String osVersion)
        {
            if (!IsInitialized)
            {
                SessionId = Guid.NewGuid().ToString();
                OsVersion = osVersion ?? String.Empty;
                IsInitialized = true;
            }

            // Once a non-empty host id is stored, later calls cannot replace it.
            if (HostId == UnknownHostId && !String.IsNullOrEmpty(hostId))
            {
                HostId = hostId;
            }
        }
    }
}
