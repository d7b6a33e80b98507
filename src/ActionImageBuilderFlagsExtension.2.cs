/*
 * Shorthands for testing the two border flags; CreateImage uses either one to decide whether a
 * base picture is drawn.
 */
namespace Zalbevan
{
    public static class ActionImageBuilderFlagsExtension
    {
        public static bool HasBorder(this ActionImageBuilderFlags flags)
            => flags.HasFlag(ActionImageBuilderFlags.AddBorder);

        public static bool NoLicense(this ActionImageBuilderFlags flags)
            => flags.HasFlag(ActionImageBuilderFlags.AddBorderButDoNotAddLicenseImage);
    }
}
