namespace Zalbevan.Service
{
    using System;
    using System.IO.Pipes;
    using System.Security.Cryptography;
    using System.Text;

    public static class ControlBus
    {
        public const String ChannelName = "controlbus";

        /// <summary>
        /// Each account gets its own channel, e.g. "controlbus_alice".
        /// </summary>
        public static String GetServerName()
        {
            return ChannelName + "_" + SanitizeUserName(Environment.UserName);
        }

        internal static String SanitizeUserName(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return "user";
            }

            var result = new StringBuilder(name.Length);
            var changed = false;

            // Works per UTF-16 unit, so a character outside the Basic Multilingual Plane becomes
            // two underscores.
            foreach (var current in name)
            {
                if (Char.IsAsciiLetterOrDigit(current) || current == '_' || current == '-' || current == '.')
                {
                    result.Append(current);
                }
                else
                {
                    result.Append('_');
                    changed = true;
                }
            }

            // With "_" and the 8-char suffix the name part stays at most 56 chars, making the
            // server name at most 67.
            var tooLong = result.Length > 47;
            if (tooLong)
            {
                result.Length = 47;
            }

            // Trimming dots can shorten the name; the length comparison below catches that.
            var sanitized = result.ToString().Trim('.');
            if (sanitized.Length == 0)
            {
                // Null or empty input returns "user" with no suffix.
                sanitized = "user";
            }

            // Append a hash suffix whenever the name was altered to prevent collisions (e.g., "Test User" vs "Test_User"
            // produce the same sanitized result, but different hashes)
            if (changed | tooLong || sanitized.Length != name.Length)
            {
                return sanitized + "_" + GetStableSuffix(name);
            }

            return sanitized;
        }

        private static String GetStableSuffix(String name)
        {
            // Hashes the original, unsanitised name. The suffix therefore stays the same across
            // processes and runs, unlike String.GetHashCode, which is randomized per process.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            // Use only 8 hex chars (4 bytes) — sufficient uniqueness for collision avoidance
            // Keeps total channel name < 80 chars (Unix domain socket max is 108)
            return Convert.ToHexString(hash, 0, 4);
        }
    }
}
