/*
 * Decides whether a plugin package applies to the running platform and to a given application or
 * browser URL, using the regex patterns in its metadata. On Windows, matching uses the process
 * name and executable path. On macOS it uses the bundle name. On every platform the display name
 * pattern counts.
 */
namespace Zalbevan
{
    using System;
    using System.Text.RegularExpressions;
    using Zalbevan.Service;

    public static class PluginLibraryPackageMetadataExtensions
    {
        /// <summary>
        /// True only if at least one pattern usable on this OS is set. The display name pattern
        /// counts everywhere; the rest are process name or executable path on Windows, and bundle
        /// name elsewhere.
        /// </summary>
        public static Boolean AreApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata) =>
            metadata?.ApplicationPatterns is { } patterns &&
            (!String.IsNullOrEmpty(patterns.DisplayNamePattern) ||
                (Helpers.IsWindows()
                    ? !String.IsNullOrEmpty(patterns.ProcessNamePattern) || !String.IsNullOrEmpty(patterns.ExecutablePathPattern)
                    : !String.IsNullOrEmpty(patterns.BundleNamePattern)));

        /// <summary>
        /// A package counts as supported when it names a plugin folder or is marked virtual.
        /// </summary>
        public static Boolean IsOsSupported(this PluginLibraryPackageMetadata metadata) => !String.IsNullOrEmpty(metadata?.PluginFolder) || metadata?.IsVirtualPlugin == true;

        public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, NativeApplication nativeApplication) =>
            metadata.MatchesApplication(Helpers.IsWindows() ? nativeApplication.ProcessName : nativeApplication.BundleName, nativeApplication.ExecutablePath, nativeApplication.DisplayName);

        /// <summary>
        /// Only requires ApplicationPatterns to be non-null. Empty patterns never match, so a
        /// package with no usable pattern returns false. On platforms other than Windows and macOS,
        /// only the display name is tested.
        /// </summary>
        public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, String processName, String processFilePath, String displayName) => metadata.ApplicationPatternsAvailable()
            ? displayName.MatchesRegexPattern(metadata.ApplicationPatterns.DisplayNamePattern) ||
                (Helpers.IsWindows()
                    ? processName.MatchesRegexPattern(metadata.ApplicationPatterns.ProcessNamePattern) ||
                        processFilePath.MatchesRegexPattern(metadata.ApplicationPatterns.ExecutablePathPattern)
                    : Helpers.IsMacintosh() && processName.MatchesRegexPattern(metadata.ApplicationPatterns.BundleNamePattern))
            : false;

        public static Boolean MatchesBrowserUrl(this PluginLibraryPackageMetadata metadata, String browserUrl) => metadata.ApplicationPatternsAvailable() ? browserUrl.MatchesRegexPattern(metadata.ApplicationPatterns.BrowserUrlPattern) : false;

        private static Boolean ApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata) => metadata?.ApplicationPatterns is not null;

        /// <summary>
        /// Matching ignores case and is unanchored, so the pattern "word" matches "WinWord.exe".
        /// Empty text, an empty pattern or an invalid regex returns false, and an invalid regex is
        /// also logged.
        /// </summary>
        private static Boolean MatchesRegexPattern(this String text, String pattern)
        {
            try
            {
                if (!String.IsNullOrEmpty(text) && !String.IsNullOrEmpty(pattern))
                {
                    return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Library Package Metadata Regex Exception: {text}, {pattern}");
            }
            return false;
        }
    }
}
