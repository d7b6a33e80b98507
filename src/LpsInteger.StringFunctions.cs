/*
 * Holds process-wide session values set through Initialize: the first call fixes the session ID
 * and OS version, while the host ID stays at UnknownHostId until some call supplies a non-empty
 * one.
 */
using System;
using System.Security.Cryptography;

namespace Zalbevan
{
    public static class LpsSession
    {
        public static Boolean IsInitialized { get; private set; } = false;

        /// <summary>
        /// Current session ID.
        /// </summary>
        public static String SessionId { get; private set; } = null;

        public const String UnknownHostId = "0000000000000000000000000000000000000000000000000000000000000000";
        /// <summary>
        /// Current session host ID.
        /// </summary>
        public static String HostId { get; private set; } = UnknownHostId;

        public static String OsVersion { get; private set; } = null;

        public static void Initialize(String hostId, String osVersion)
        {
            // Session ID.
            if (!IsInitialized)
            {
                SessionId = Guid.NewGuid().ToString();
                OsVersion = osVersion ?? String.Empty;
                IsInitialized = true;
            }

            // Host ID.
            if (LpsSession.HostId == LpsSession.UnknownHostId && !String.IsNullOrEmpty(hostId))
            {
                // Example: Initialize(null, "10") then Initialize("abc", null) keeps the first
                // session ID and OS version "10" but sets host ID "abc"; a third call with another
                // ID changes nothing.
                LpsSession.HostId = hostId;
            }
        }
    } // class
} // namespace
