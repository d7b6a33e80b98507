namespace Zalbevan
{
    using System;

    /// <summary>Clockwise quarter turns; the value is the number of turns.</summary>
    public enum BitmapRotation
    {
        Clockwise0 = 0,
        Clockwise90 = 1,
        Clockwise180 = 2,
        Clockwise270 = 3,
    }

    public static class BitmapRotationExtensions
    {
        /// <summary>True when the rotation turns width into height (90 and 270 degrees).</summary>
        public static Boolean SwapSides(this BitmapRotation rotation) => rotation == BitmapRotation.Clockwise90 || rotation == BitmapRotation.Clockwise270;
    }
}
