/*
 * Bit flags that steer how an action or widget image is drawn; most options take a single bit,
 * bits 24 to 26 hold a small item index, and several names alias existing bits so that a check
 * under either name agrees.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// With [Flags], values combine with bitwise OR and are tested by masking, so each option must
    /// keep a bit that no other option uses, apart from its own aliases.
    /// </summary>
    [Flags]
    public enum ActionImageBuilderFlags
    {
        None = 0,
        // Border
        HasBorder = 1,
        NoLicense = 2,
        // Show macro icon on top of the action
        MacroAction = 4,
        // Show MIDI icon on top of the action
        MidiAction = 8,
        // The image is a Widget - not an IAction
        Widget = 16,
        // Renders image
        UserImage = 32,
        // Crop wide borders
        CropBorders = 64,
        // SingleValue actions are displayed with the "icon+name" template instead of being treated as Adjustments (dial)
        AdjustmentAsCommand = 128,
        // Hides the value of an an action in the action list view when true
        NoAdjustmentValue = 256,
        // Clears the image held by a parameter
        NoUserImage = 512,
        // An error occured running the plugin;
        // the image returned will be an indicator of this error
        PluginError = 1024,
        // Draw the action name, value and icon as dimmed overlays (Selected item border highlight)
        ActionDisabled = 2048,
        // Indicates that the plugin should use the global image cache
        UseCache = 4096,
        // Fills the background with the DefaultBGColor
        FillBackground = 8192,
        // Do not flatten animated icons
        KeepAnimated = 16384,
        // Do not fill the background with a color
        NoBackground = 32768,
        // Instead of an image of an unknown icon,
        // an empty image will be returned by ActionImageLoader.GetBitmapImage
        ReturnNullInsteadOfUnknownIcon = 65536,
        // Replace foreground color with black.
        ReplaceForegroundColorWithBlack = 131072,
        // Draw the increase and decrease flags for contextual wheel adjustment actions
        ContextualWheelAdjustment = 262144,
        // Add the current value to the parameter name for contextual wheel adjustment actions
        ContextualWheelAdjustmentValue = 524288,
        // Skip all borders,shadows
        ForceImageOnly = 1048576,
        UseOverlayBoundingBoxForVectorImages = 2097152,
        // Replace background color with black.
        ReplaceBackgroundColorWithBlack = 4194304,
        // Replace background color with the default plugin color.
        ReplaceBackgroundColorWithPluginColor = 8388608,
        // Draw the selected item border - Separate bit-mask since they can be combined
        DrawSelectedItemBorderMask = 117440512,

        // Folder flags from here

        // Draws the folder border and corner icons on the small image
        Folder = 268435456,

        // The names ActionImageBuilder, ActionIconBuilder and the flag extensions test
        Border = HasBorder,
        /// <summary>
        /// Like Border above, each alias below equals its target's value, so setting
        /// ShowFullTileCaption also reads as NoBackground and TransparentBackground, and a test for
        /// any one of them matches the others.
        /// </summary>
        DrawContextualWheelAdjustmentTitle = ContextualWheelAdjustment,
        ShowFullTileCaption = NoBackground,
        TransparentBackground = NoBackground,
        ShowFullTileBackground = ReplaceBackgroundColorWithBlack,
        ReplaceTransparentBackground = ReplaceBackgroundColorWithBlack,
        CropImage = CropBorders,
        UseImageDefaultBackgroundColor = ForceImageOnly,
        ScaleBackground = UseOverlayBoundingBoxForVectorImages,
        /// <summary>
        /// The item index sits shifted by 24 inside the mask: item 3 gives 3 &lt;&lt; 24 =
        /// 50331648, and (flags &amp; DrawSelectedItemBorderMask) &gt;&gt; 24 gives 3 back; the
        /// three bits allow indexes 1 to 7.
        /// </summary>
        DrawBordersForItemWithIndex = DrawSelectedItemBorderMask,
        // The lowest bit of DrawSelectedItemBorderMask: the 1-based index of the outlined item
        // sits from this bit on.
        LastEntryBitIndex = 24,

        // Overlay masks drawn on top of the image, each on a bit of its own
        DrawIsWorkingPart2 = 134217728,
        DrawIsWorkingPart1 = 536870912,
        DrawIsWorking = 1073741824,
        /// <summary>
        /// Int32.MinValue is bit 31 alone, so any value with DrawHelp set is negative when read as
        /// an int.
        /// </summary>
        DrawHelp = Int32.MinValue,
    }
}
