/*
 * Shorthand flag checks: HasBorder tests ShowFullTileBorder and NoLicense tests
 * ShowNoLicensePerSessionIcon, and CreateImage draws a border when either holds.
 */
namespace Zalbevan
{
    using System;

    public static class ActionImageBuilderFlagsExtension
    {
        public static Boolean HasBorder(this ActionImageBuilderFlags flags) => flags.HasFlag(ActionImageBuilderFlags.ShowFullTileBorder);

        public static Boolean NoLicense(this ActionImageBuilderFlags flags) => flags.HasFlag(ActionImageBuilderFlags.ShowNoLicensePerSessionIcon);
    }
}
