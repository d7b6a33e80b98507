/*
 * Decides whether a plugin package targets a given desktop application or browser address by
 * regex-matching the package's application patterns. Which pattern is used depends on the
 * operating system: the display name pattern is tried everywhere, the process name and executable
 * path patterns on Windows, and the bundle name pattern on macOS. All matching goes through
 * MatchesRegexPattern, which turns empty input and bad patterns into a plain false.
 */
namespace Zalbevan;

using System;
using System.Text.RegularExpressions;

using Zalbevan.Service;

public static class PluginLibraryPackageMetadataExtensions
{
    public static Boolean AreApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata)
    {
        // Only non-empty patterns that could apply on this OS count. BrowserUrlPattern is not
        // considered here.
        if (metadata?.ApplicationPatterns == null)
        {
            return false;
        }
        else if (!String.IsNullOrEmpty(metadata.ApplicationPatterns.DisplayNamePattern))
        {
            return true;
        }
        else if (Helpers.IsWindows())
        {
            return !String.IsNullOrEmpty(metadata.ApplicationPatterns.ProcessNamePattern)
                || !String.IsNullOrEmpty(metadata.ApplicationPatterns.ExecutablePathPattern);
        }
        else
        {
            return !String.IsNullOrEmpty(metadata.ApplicationPatterns.BundleNamePattern);
        }
    }

    public static Boolean IsOsSupported(this PluginLibraryPackageMetadata metadata)
        => !String.IsNullOrEmpty(metadata?.PluginFolder) || metadata?.IsVirtualPlugin == true;

    /// <summary>
    /// Passes the process name on Windows, and the bundle name on other systems, into the
    /// processName parameter of the overload below.
    /// </summary>
    public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, NativeApplication nativeApplication)
        => metadata.MatchesApplication(
            Helpers.IsWindows() ? nativeApplication.ProcessName : nativeApplication.BundleName,
            nativeApplication.ExecutablePath,
            nativeApplication.DisplayName);

    public static Boolean MatchesApplication(this PluginLibraryPackageMetadata metadata, String processName,
        String processFilePath, String displayName)
    {
        // This check only needs a pattern set to exist. Individual patterns that are empty are
        // filtered out by MatchesRegexPattern.
        if (!metadata.ApplicationPatternsAvailable())
        {
            return false;
        }

        if (displayName.MatchesRegexPattern(metadata.ApplicationPatterns.DisplayNamePattern))
        {
            return true;
        }

        if (Helpers.IsWindows())
        {
            return processName.MatchesRegexPattern(metadata.ApplicationPatterns.ProcessNamePattern)
                || processFilePath.MatchesRegexPattern(metadata.ApplicationPatterns.ExecutablePathPattern);
        }
        else if (Helpers.IsMacintosh())
        {
            return processName.MatchesRegexPattern(metadata.ApplicationPatterns.BundleNamePattern);
        }
        else
        {
            // On systems that are neither Windows nor macOS, an application can only match through
            // the display name pattern.
            return false;
        }
    }

    public static Boolean MatchesBrowserUrl(this PluginLibraryPackageMetadata metadata, String browserUrl)
        => metadata.ApplicationPatternsAvailable() && browserUrl.MatchesRegexPattern(metadata.ApplicationPatterns.BrowserUrlPattern);

    private static Boolean ApplicationPatternsAvailable(this PluginLibraryPackageMetadata metadata)
        => metadata?.ApplicationPatterns != null;

    private static Boolean MatchesRegexPattern(this String text, String pattern)
    {
        try
        {
            // Regex.IsMatch finds a match anywhere in the text unless the pattern is anchored. An
            // invalid pattern throws and lands in the catch, which logs and returns false.
            return !String.IsNullOrEmpty(text)
                && !String.IsNullOrEmpty(pattern)
                && Regex.IsMatch(text, pattern);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"Pattern matching failed, text=\"{text}\", pattern=\"{pattern}\"");
        }
        return false;
    }
}
