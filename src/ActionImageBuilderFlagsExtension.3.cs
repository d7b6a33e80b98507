namespace Zalbevan
{
    /// <summary>
    /// Shorthand checks for the Border and NoLicense flags of ActionImageBuilderFlags.
    /// </summary>
    public static class ActionImageBuilderFlagsExtension
    {
        /// <summary>
        /// Checks to see if border must be displayed on image
        /// </summary>
        /// <returns>True if flag contains ActionImageBuilderFlags.Border</returns>
        public static bool HasBorder(this ActionImageBuilderFlags flags)
            => flags.HasFlag(ActionImageBuilderFlags.Border);

        /// <summary>
        /// Checks to see if the license (copyright symbol) should be displayed on image
        /// </summary>
        /// <returns>True if flag contains ActionImageBuilderFlags.NoLicense</returns>
        public static bool NoLicense(this ActionImageBuilderFlags flags)
            => flags.HasFlag(ActionImageBuilderFlags.NoLicense);
    }
}
