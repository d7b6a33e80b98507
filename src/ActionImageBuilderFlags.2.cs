/*
 * Bit flags combined with bitwise OR to describe how an action image is built; every member except
 * None and DrawSelectedItemBorderMask sets one distinct bit.
 */
namespace Zalbevan {
    using System;

    [Flags]
    public enum ActionImageBuilderFlags
    {
        None = 0,
        HasBorder = 1 << 0,
        NoLicense = 1 << 1,
        MacroAction = 1 << 2,
        MidiAction = 1 << 3,
        Widget = 1 << 4,
        UserImage = 1 << 5,
        CropBorders = 1 << 6,
        AdjustmentAsCommand = 1 << 7,
        NoAdjustmentValue = 1 << 8,
        NoUserImage = 1 << 9,
        PluginError = 1 << 10,
        ActionDisabled = 1 << 11,
        UseCache = 1 << 12,
        FillBackground = 1 << 13,
        KeepAnimated = 1 << 14,
        NoBackground = 1 << 15,
        ReturnNullInsteadOfUnknownIcon = 1 << 16,
        ReplaceForegroundColorWithBlack = 1 << 17,
        ContextualWheelAdjustment = 1 << 18,
        ContextualWheelAdjustmentValue = 1 << 19,
        ForceImageOnly = 1 << 20,
        UseOverlayBoundingBoxForVectorImages = 1 << 21,
        ReplaceBackgroundColorWithBlack = 1 << 22,
        ReplaceBackgroundColorWithPluginColor = 1 << 23,
        /// <summary>
        /// Three-bit field over bits 24 to 26 (0x07000000); (flags &amp;
        /// DrawSelectedItemBorderMask) &gt;&gt; 24 yields a value from 0 to 7.
        /// </summary>
        DrawSelectedItemBorderMask = 7 << 24,

        /// <summary>
        /// Bit 27 is unassigned, so Folder (0x10000000) never overlaps the mask field.
        /// </summary>
        Folder = 1 << 28,
    }
}
