/*
 * Decides from a plugin package's application patterns whether it belongs to a running application
 * or browser URL, and whether it can run on the current system. Each public check branches on the
 * operating system: Windows uses process name and executable path patterns, macOS uses the bundle
 * name pattern. Every pattern test goes through MatchesRegexPattern, where an empty input or
 * pattern, or an invalid pattern, counts as no match.
 */
namespace Zalbevan
{
    using System;
    using System.Text.RegularExpressions;

    using Zalbevan.Service;

    public static class PluginLibraryPackageMetadataExtensions
    {
        // check if a package is mapped to an application
        public static Boolean AreApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata)
            => metadata?.ApplicationPatterns == null
                ? false
                : !String.IsNullOrEmpty(metadata.ApplicationPatterns.DisplayNamePattern)
                    ? true
                    : Helpers.IsWindows()
                        ? !String.IsNullOrEmpty(metadata.ApplicationPatterns.ProcessNamePattern) ||
                             !String.IsNullOrEmpty(metadata.ApplicationPatterns.ExecutablePathPattern)
                        : !String.IsNullOrEmpty(metadata.ApplicationPatterns.BundleNamePattern);

        // check if plugin is supported on the current operating system
        public static Boolean IsOsSupported(this PluginLibraryPackageMetadata metadata)
            => String.IsNullOrEmpty(metadata?.PluginFolder)
                ? metadata?.IsVirtualPlugin == true || metadata?.IsRemotePlugin == true
                : true;

        // match a package against application native properties (fetched from the OS)
        public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, NativeApplication nativeApplication)
            => MatchesApplication(metadata,
                Helpers.IsWindows()
                    ? nativeApplication.ProcessName
                    : nativeApplication.BundleName,
                nativeApplication.ExecutablePath,
                nativeApplication.DisplayName);

        // match a package against basic application properties
        public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, String processName, String processFilePath, String displayName)
        {
            // must check patterns
            if (metadata.ApplicationPatternsAvailable())
            {
                // display name (has preference)
                if (displayName.MatchesRegexPattern(metadata.ApplicationPatterns.DisplayNamePattern))
                {
                    return true;
                }

                // windows and macOS specific
                // windows
                if (Helpers.IsWindows())
                {
                    // process name
                    if (processName.MatchesRegexPattern(metadata.ApplicationPatterns.ProcessNamePattern))
                    {
                        return true;
                    }

                    // executable path
                    if (processFilePath.MatchesRegexPattern(metadata.ApplicationPatterns.ExecutablePathPattern))
                    {
                        return true;
                    }
                }
                // macOS
                else if (Helpers.IsMacintosh())
                {
                    // bundle name
                    if (processName.MatchesRegexPattern(metadata.ApplicationPatterns.BundleNamePattern))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // match a package against an URL
        public static Boolean MatchesBrowserUrl(this PluginLibraryPackageMetadata metadata, String browserUrl)
            => metadata.ApplicationPatternsAvailable()
                ? browserUrl.MatchesRegexPattern(metadata.ApplicationPatterns.BrowserUrlPattern)
                : false;

        private static Boolean ApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata) => metadata?.ApplicationPatterns != null;

        /// <summary>
        /// Regex.IsMatch searches anywhere in the input, e.g. pattern "note" matches "notepad"; an
        /// invalid pattern throws, is logged and yields false.
        /// </summary>
        private static Boolean MatchesRegexPattern(this String input, String pattern)
        {
            try
            {
                if (!String.IsNullOrEmpty(input) && !String.IsNullOrEmpty(pattern))
                {
                    return Regex.IsMatch(input, pattern);
                }
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"MatchesRegexPattern(\"{input}\", \"{pattern}\")");
            }

            return false;
        }
    }
}
