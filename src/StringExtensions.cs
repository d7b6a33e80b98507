/*
 * String helpers under the names the program calls them by: ordinal comparisons with and without
 * case, argument checks and the simple splits of the settings file.
 */
namespace Zalbevan
{
    using System;
    using System.Linq;

    public static class StringExtensions
    {
        public static Boolean IsNullOrEmpty(this String str) => String.IsNullOrEmpty(str);

        public static Boolean EqualsNoCase(this String str, String other) => String.Equals(str, other, StringComparison.OrdinalIgnoreCase);

        public static Boolean EqualsExactly(this String str, String other) => String.Equals(str, other, StringComparison.Ordinal);

        public static Boolean StartsWithNoCase(this String str, String value) => str != null && value != null && str.StartsWith(value, StringComparison.OrdinalIgnoreCase);

        public static Boolean StartsWithExactly(this String str, String value) => str != null && value != null && str.StartsWith(value, StringComparison.Ordinal);

        public static Boolean EndsWithNoCase(this String str, String value) => str != null && value != null && str.EndsWith(value, StringComparison.OrdinalIgnoreCase);

        public static Boolean ContainsNoCase(this String str, String value) => str != null && value != null && str.Contains(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>The string cut to at most maxLength characters, with "..." when cut; for logs.</summary>
        public static String GetExtract(this String str, Int32 maxLength = 100) => str == null || str.Length <= maxLength ? str : str.Substring(0, maxLength) + "...";

        /// <summary>Returns the string; throws when it is null or empty.</summary>
        public static String CheckNullOrEmptyArgument(this String str, String argumentName) => String.IsNullOrEmpty(str) ? throw new ArgumentNullException(argumentName) : str;

        /// <summary>Splits at any of the separators; the parts are trimmed and empty parts dropped.</summary>
        public static String[] SplitCsv(this String str, params Char[] separators) =>
            str.Split(separators.Length == 0 ? new[] { ',' } : separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Two parts when the character is found (before and after its first place), else the whole string alone.</summary>
        public static String[] SplitByFirst(this String str, Char separator) => str.Split(separator, 2);

        /// <summary>True for a name that can stand as a file name on every platform: not empty, no path or reserved characters, not "." or "..".</summary>
        public static Boolean IsSafeFileName(this String str) =>
            !String.IsNullOrWhiteSpace(str) && str != "." && str != ".." && str.IndexOfAny(UnsafeFileNameChars) < 0 && !str.Any(Char.IsControl);

        public static Boolean IsValidHttpUrl(this String str) =>
            Uri.TryCreate(str, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        public static Byte[] FromHexString(this String str) => Convert.FromHexString(str);

        private static readonly Char[] UnsafeFileNameChars = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>Compares strings ordinally, ignoring case.</summary>
        public static readonly StringComparer StringComparerNoCase = StringComparer.OrdinalIgnoreCase;

        /// <summary>The text with its XML character references and entities replaced; null stays null.</summary>
        public static String XmlDecode(this String str) => str == null ? null : System.Net.WebUtility.HtmlDecode(str);

        /// <summary>The characters in reverse order.</summary>
        public static String Reverse(this String str)
        {
            var chars = str.ToCharArray();
            Array.Reverse(chars);
            return new String(chars);
        }
    }
}
