/*
 * Builds a per-user server name for the control bus by adding the current user's login name, made
 * safe, after a fixed prefix. Names that are already safe are kept as they are; any name that had
 * to be changed gets a short hash of the original added, so different users still get different
 * names.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public static class ControlBus
    {
        /// <summary>
        /// Same text as the prefix that GetServerName adds in front of the user part.
        /// </summary>
        public const string ChannelName = @"controlbus";

        /// <summary>Names of the requests that ControlBusClient sends and the service answers.</summary>
        public const string MessageNamePing = @"Ping";
        public const string MessageNameStopping = @"Stopping";
        public const string MessageNameGoingToSleep = @"GoingToSleep";
        public const string MessageNameWakingUp = @"WakingUp";

        public static string GetServerName() => @"controlbus" + SanitizeUserName(System.Environment.UserName);

        /// <summary>
        /// Output is the input unchanged when it uses only ASCII letters, digits, '_', '-' or '.',
        /// is at most 47 characters and has no leading or trailing dots; otherwise it is the
        /// cleaned text plus "_" and 12 hex digits.
        /// </summary>
        internal static string SanitizeUserName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Null or empty gives "unknown" with no hash, so every user whose name is missing
                // shares this value.
                return @"unknown";
            }

            var builder = new StringBuilder(input.Length);
            var replaced = false;

            foreach (var ch in input)
            {
                if (char.IsAsciiLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
                {
                    builder.Append(ch);
                    continue;
                }

                // Each other character becomes '_', e.g. "build agent" becomes "build_agent", and
                // the hash suffix is then added.
                builder.Append('_');
                replaced = true;
            }

            var truncated = builder.Length > 47;
            if (truncated)
            {
                // Truncation happens before dots are trimmed, so the result can be shorter than
                // 47.
                builder.Length = 47;
            }

            var sanitized = builder.ToString().Trim('.');
            if (sanitized.Length == 0)
            {
                // A name made only of dots, such as "...", trims to empty and becomes "user"; its
                // length then differs from the input, so the suffix is still added.
                sanitized = @"user";
            }

            if (!replaced && !truncated && sanitized.Length == input.Length)
            {
                return sanitized;
            }

            // Keep the process-name portion valid and stable, but include a deterministic hash so
            // different users or different truncated/sanitized inputs still map to distinct server
            // names.
            return sanitized + @"_" + GetStableSuffix(input);
        }

        private static string GetStableSuffix(string input)
        {
            // The first 6 bytes of the SHA-256 of the original UTF-8 name give 12 uppercase hex
            // characters, which stay the same across runs and machines.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)), 0, 6);
        }
    }
}
