namespace Zalbevan
{
    using System;

    /// <summary>ARGB colours as 32-bit numbers.</summary>
    public class BitmapColor
    {
        public const UInt32 ARGB_GRAY = 0xFF808080;

        /// <summary>The colour, or the default when it is unset (zero).</summary>
        public static UInt32 GetValidColor(UInt32 argbColor, UInt32 defaultArgbColor) => argbColor != 0 ? argbColor : defaultArgbColor;
    }
}
