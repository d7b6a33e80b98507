/*
 * Renders an action icon to a bitmap by scaling each item's area from a 57-unit design grid to the
 * target pixel size. CreateImage clears the background, then either fills the whole image with the
 * first visible image item and returns early, or draws every visible item in list order so later
 * items paint over earlier ones. An outline can then be added around one selected item. Items are
 * serialized as JSON, and the ItemType property tells the deserializer which concrete item class
 * to build.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;

    using JsonSubTypes;

    public static class ActionIconBuilder
    {
        public static BitmapImage CreateImage(PluginImageSize imageSize, ActionIcon actionIcon, ActionImageBuilderFlags flags)
        {
            var w = (int)imageSize.GetWidth();
            var h = (int)imageSize.GetHeight();
            return CreateImage(w, h, actionIcon, flags);
        }

        public static BitmapImage CreateImage(int width, int height, ActionIcon actionIcon, ActionImageBuilderFlags flags)
        {
            var maxFontWidth = 0;
            var maxFontHeight = 0;
            BitmapColor textColor;

            // Initialize working bitmap
            using var bitmapBuilder = new BitmapBuilder(width, height);

            // When both background flags are set, the transparent color chosen here is turned into
            // black on the next step. bgColor is also read later to pick the outline's contrast
            // color.
            var bgColor = flags.HasFlag(ActionImageBuilderFlags.KeepBackgroundTransparent) ? BitmapColor.Transparent : actionIcon.BackgroundColor;

            if (bgColor.IsTransparent() && flags.HasFlag(ActionImageBuilderFlags.ForceBlackBackground))
            {
                bgColor = BitmapColor.Black;
            }

            bitmapBuilder.Clear(bgColor);

            // Find out which imageIcon item covers the whole action image area
            if (flags.HasFlag(ActionImageBuilderFlags.ImageFillsActionArea))
            {
                // Picks the first visible image item only. Later image items and all text items
                // are ignored in fill mode.
                var imageIconItem = actionIcon.Items.FirstOrDefault(x => x is ActionIconImageItem { IsVisible: true }) as ActionIconImageItem;

                if (imageIconItem != null && imageIconItem.IsVisible)
                {
                    // A freshly constructed area stands for the whole-image bounds here, not the
                    // item's own Area.
                    GetItemBounds(new ActionIconArea(), out var x, out var y, out var w, out var h, ref width, ref height);

                    // Cut the long edges if needed
                    if (flags.HasFlag(ActionImageBuilderFlags.CropImageFillsActionArea) && imageIconItem.Image.IsVectorImage())
                    {
                        // Keeps the full size so the offset can use the leftover space. For
                        // example, w=57 becomes 57*5/10=28 with integer division, and x moves
                        // right by (57-28)/5=5.
                        maxFontWidth = w;
                        maxFontHeight = h;

                        w = w * 5 / 10;
                        x += (maxFontWidth - w) / 5;

                        h = h * 5 / 10;
                        y += (maxFontHeight - h) / 5;
                    }

                    DrawImageItem(imageIconItem, x, y, w, h, bitmapBuilder);
                    return bitmapBuilder.ToImage();
                }
            }

            // Loop through action icon items and draw them
            for (var i = 0; i < actionIcon.Items.Count; i++)
            {
                var item = actionIcon.Items[i];

                // This pattern also skips null entries in Items, not only hidden items.
                if (item is not { IsVisible: true })
                {
                    continue;
                }

                GetItemBounds(item, out var x, out var y, out var w, out var h, ref width, ref height);

                switch (item)
                {
                    case ActionIconTextItem textItem:
                        // Evaluates to FontSize clamped to 1..43, so a FontSize of 50 scales the
                        // defaults by 43.
                        var fontSizeFactor = 5.0 * Helpers.MinMax(textItem.FontSize, 1, 43) / 5.0;
                        // The pixel width is cast to PluginImageSize to look up the size-dependent
                        // defaults. The same factor scales the space height, font size and line
                        // height.
                        var maxFontWidthToUse = (int)CalculateValueBasedOnSize(BitmapBuilder.GetDefaultSpaceHeight((PluginImageSize)width), ref fontSizeFactor);
                        textColor = textItem.TextColor;

                        // A color with zero alpha but non-zero other channels is not used as-is.
                        // It is rebuilt from the same color with the value 56.
                        if (textColor.A == 0 && textColor.ARGB != 0)
                        {
                            textColor = new BitmapColor(textColor, 56);
                        }

                        var generatedFontSize = (int)CalculateValueBasedOnSize(BitmapBuilder.GetDefaultFontSize((PluginImageSize)width), ref fontSizeFactor);
                        var fontLineHeight = (int)CalculateValueBasedOnSize(BitmapBuilder.GetDefaultLineHeight((PluginImageSize)width), ref fontSizeFactor);

                        bitmapBuilder.DrawText(textItem.Text, x, y, w, h, textColor, generatedFontSize, fontLineHeight, maxFontWidthToUse, textItem.FontName);
                        break;

                    case ActionIconImageItem imageItem:

                        DrawImageItem(imageItem, x, y, w, h, bitmapBuilder);
                        break;
                }
            }

            // Draw a selection rectangle on top of the image
            var selectedItemIndex = ((int)flags & 0x0F0000) >> 16;

            if (selectedItemIndex > 0)
            {
                // The encoded index must not exceed Items.Count. The outline is drawn even when
                // the selected item is hidden.
                GetItemBounds(actionIcon.Items[selectedItemIndex - 1], out var rectX, out var rectY, out var rectWidth, out var rectHeight, ref width, ref height);

                // Averages the background's RGB channels on a 0..1 scale: a white background (1.0)
                // gets a black outline and a black background (0.0) gets a white one.
                var color = (float)(bgColor.R + bgColor.G + bgColor.B) / 3.0f / 255.0f > 0.6 ? BitmapColor.Black : BitmapColor.White;

                bitmapBuilder.DrawRectangle(rectX, rectY, rectWidth, rectHeight, color);
            }

            return bitmapBuilder.ToImage();
        }

        #region PRIVATE

        private static int CalculateValueBasedOnSize(float defaultValueSizeOrg, ref double factorOrg)
        {
            // Math.Round with no mode rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes
            // 4.
            return Convert.ToInt32(Math.Round(factorOrg * defaultValueSizeOrg));
        }

        private static void DrawImageItem(ActionIconImageItem item, int x, int y, int w, int h, BitmapBuilder bitmapBuilder)
        {
            // Do not draw the image if it has no elements to show
            if (item.Image == null)
            {
                return;
            }

            // Vector images are first rasterized at the target w×h in ImageColor, and nothing is
            // drawn if that color is transparent. Other images are drawn directly, and both paths
            // apply ImageRotation.
            if (item.Image.IsVectorImage())
            {
                var textColor = item.ImageColor;
                if (textColor.IsTransparent())
                {
                    return;
                }
                var bitmapImage = item.Image.VectorToBitmap(w, h, item.ImageColor);
                bitmapBuilder.DrawImage(bitmapImage, x, y, w, h, item.ImageRotation);
            }
            else
            {
                bitmapBuilder.DrawImage(item.Image, x, y, w, h, item.ImageRotation);
            }
        }

        private static void GetItemBounds(ActionIconItem item, out int x, out int y, out int w, out int h, ref int width, ref int height)
        {
            GetItemBounds(item.Area, out x, out y, out w, out h, ref width, ref height);
        }

        private static void GetItemBounds(ActionIconArea area, out int x, out int y, out int w, out int h, ref int width, ref int height)
        {
            // Area values are in 57ths of the bitmap (ActionIconArea's design space). For example, with
            // width 114, wf is 2, so X=10 and Width=19 give x=20 and w=38.
            var wf = (double)width / 57.0;
            var hf = (double)height / 57.0;
            double fx;
            double fy;
            fx = area.X;
            fy = area.Y;
            double fw;
            double fh;
            fw = area.Width;
            fh = area.Height;
            x = (int)Math.Round(fx * wf);
            y = (int)Math.Round(fy * hf);
            w = (int)Math.Round(fw * wf);
            h = (int)Math.Round(fh * hf);
        }

        #endregion
    }

    /// <summary>
    /// Image holds the item's image bytes, which may be vector or raster. ImageColor is only used
    /// to tint vector images.
    /// </summary>
    public class ActionIconImageItem : ActionIconItem
    {
        public byte[] Image { get; set; }

        public string ImageFileName { get; set; }

        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor ImageColor { get; set; } = ActionIcon.DefaultForegroundColor;

        public BitmapRotation ImageRotation { get; set; }

        public ActionIconImageItem()
        {
            this.ItemType = ActionIconItemType.Image;
        }
    }

    /// <summary>
    /// JsonSubtypes reads the ItemType property to choose the class: "Text" creates
    /// ActionIconTextItem and "Image" creates ActionIconImageItem.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "ItemType")]
    [JsonSubtypes.KnownSubType(typeof(ActionIconTextItem), nameof(ActionIconItemType.Text))]
    [JsonSubtypes.KnownSubType(typeof(ActionIconImageItem), nameof(ActionIconItemType.Image))]
    public abstract class ActionIconItem
    {
        public bool IsVisible { get; set; }

        public ActionIconItemType ItemType { get; set; }

        public ActionIconArea Area { get; set; }

        /// <summary>
        /// New items start visible with a non-null Area, so GetItemBounds can read Area directly
        /// for items built in code.
        /// </summary>
        protected ActionIconItem()
        {
            this.IsVisible = true;
            this.Area = new ActionIconArea();
        }
    }

    public class ActionIconTextItem : ActionIconItem
    {
        public string Text { get; set; }

        public string OriginalText { get; set; }

        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor TextColor { get; set; } = ActionIcon.DefaultForegroundColor;

        /// <summary>
        /// The value 5 is also reassigned by both constructors from DefaultFontSize.
        /// </summary>
        public int FontSize { get; set; } = 5;

        public const int DefaultFontSize = 5;

        public string FontName { get; set; }

        public ActionIconTextItem()
        {
            this.FontSize = ActionIconTextItem.DefaultFontSize;
            this.FontName = PluginResources.GeneralSansSerifFontName;
            this.ItemType = ActionIconItemType.Text;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so it repeats every default
        /// itself and then sets the text.
        /// </summary>
        public ActionIconTextItem(string text)
        {
            this.TextColor = ActionIcon.DefaultForegroundColor;
            this.FontSize = ActionIconTextItem.DefaultFontSize;
            this.FontName = PluginResources.GeneralSansSerifFontName;
            this.ItemType = ActionIconItemType.Text;
            this.Text = text;
        }
    }
}
