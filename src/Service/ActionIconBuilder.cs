/*
 * Renders an ActionIcon into a BitmapImage of the requested pixel size. CreateImage clears a
 * BitmapBuilder to the chosen background. It then either draws one image item into the default
 * area or draws every visible item in list order. Each item is placed by
 * ConvertToGoldenCoordinates, which maps ActionIconArea's 57-unit design space onto the target pixels.
 * Text gets font metrics scaled from the builder's defaults, while image items go through
 * DrawImageItem, which tints and rasterizes vector art; flag bits can also name one item whose
 * area is outlined last.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Linq;

    public static class ActionIconBuilder
    {
        /// <summary>
        /// Resolves the pixel width and height from the size value and forwards them to the
        /// explicit-size overload.
        /// </summary>
        public static BitmapImage CreateImage(PluginImageSize imageSize, ActionIcon actionIcon, ActionImageBuilderFlags flags)
        {
            var width = imageSize.GetWidth();
            var height = imageSize.GetHeight();

            return CreateImage(width, height, actionIcon, flags);
        }

        public static BitmapImage CreateImage(Int32 width, Int32 height, ActionIcon actionIcon, ActionImageBuilderFlags flags)
        {
            // The builder is disposed when this block ends, so every ToImage call must happen
            // inside it.
            using (var bitmapBuilder = new BitmapBuilder(width, height))
            {
                // TransparentBackground overrides the icon's own color, and
                // ReplaceTransparentBackground is checked afterwards, so setting both flags yields
                // black; an icon whose own background is transparent also becomes black.
                var backgroundColor = flags.HasFlag(ActionImageBuilderFlags.TransparentBackground) ? BitmapColor.Transparent : actionIcon.BackgroundColor;
                if (backgroundColor.IsTransparent() && flags.HasFlag(ActionImageBuilderFlags.ReplaceTransparentBackground))
                {
                    backgroundColor = BitmapColor.Black;
                }

                // Clearing comes first so that every item paints over the background.
                bitmapBuilder.Clear(backgroundColor);

                // The as-cast drops null and text items, so this holds the first visible image
                // item, or null if there is none.
                var defaultImageItem = actionIcon.Items.Where(item => (item as ActionIconImageItem)?.IsVisible == true).FirstOrDefault() as ActionIconImageItem;
                var fullWidth = 0;
                var fullHeight = 0;
                var defaultSourceWidth = 0;
                var defaultSourceHeight = 0;

                if (defaultImageItem != null
                    && defaultImageItem.IsVisible
                    && (flags & ActionImageBuilderFlags.UseImageDefaultBackgroundColor) != 0)
                {
                    // Only the first visible image item is drawn
                    ConvertToGoldenCoordinates(
                        new ActionIconArea(),
                        out var destinationX,
                        out var destinationY,
                        out defaultSourceWidth,
                        out defaultSourceHeight,
                        width,
                        height);

                    // Example: if the default area scales to 80 pixels wide, the width becomes 40
                    // and the destination moves right by (80 - 40) / 5 = 8; integer division
                    // truncates at each step.
                    if (BitmapImageExtensions.IsVectorImage(defaultImageItem.Image) && (flags & ActionImageBuilderFlags.ScaleBackground) != 0)
                    {
                        // Vector images are scaled down to follow the Golden Ratio for icon scaling
                        fullWidth = defaultSourceWidth;
                        fullHeight = defaultSourceHeight;
                        defaultSourceWidth = defaultSourceWidth * 5 / 10;
                        defaultSourceHeight = defaultSourceHeight * 5 / 10;
                        destinationX = destinationX + ((fullWidth - defaultSourceWidth) / 5);
                        destinationY = destinationY + ((fullHeight - defaultSourceHeight) / 5);
                    }

                    DrawImageItem(defaultImageItem, destinationX, destinationY, defaultSourceWidth, defaultSourceHeight, bitmapBuilder);

                    // Returning here means the highlight overlay below is not applied on this
                    // path.
                    return bitmapBuilder.ToImage();
                }
                else
                {
                    // Items draw in list order, so later items cover earlier ones; null and hidden
                    // items are skipped.
                    foreach (var item in actionIcon.Items)
                    {
                        if (item != null && item.IsVisible)
                        {
                            ConvertToGoldenCoordinates(
                                item.Area,
                                out var goldenX,
                                out var goldenY,
                                out var goldenWidth,
                                out var goldenHeight,
                                width,
                                height);

                            if (item is ActionIconTextItem textItem)
                            {
                                // FontSize is clamped to 1..43 before halving, so the default 14
                                // gives a scale of 7.0 and anything above 43 gives 21.5.
                                var scale = 5f * Helpers.MinMax(textItem.FontSize, 1, 43) / 10f; // font size from font designer is x10 more than font size in this SDK
                                // Line height and space height are scaled by the same factor,
                                // which keeps the text's proportions.
                                var fontSize     = ConvertFontSize(BitmapBuilder.GetDefaultFontSize(width), scale);
                                var lineHeight   = ConvertFontSize(BitmapBuilder.GetDefaultLineHeight(width), scale);
                                var spaceHeight  = ConvertFontSize(BitmapBuilder.GetDefaultSpaceHeight(width), scale);
                                var textColor    = textItem.TextColor;
                                // A color with zero alpha but some nonzero channel is rebuilt with
                                // 200 as its alpha argument, so only an all-zero value keeps zero
                                // alpha.
                                if (textColor.A == 0 && textColor.ARGB != 0)
                                {
                                    textColor = new BitmapColor(textColor, 200);
                                }

                                bitmapBuilder.DrawText(
                                    textItem.Text,
                                    goldenX,
                                    goldenY,
                                    goldenWidth,
                                    goldenHeight,
                                    textColor,
                                    fontSize,
                                    lineHeight,
                                    spaceHeight,
                                    textItem.FontName
                                );
                            }
                            else if (item is ActionIconImageItem imageItem)
                            {
                                DrawImageItem(imageItem, goldenX, goldenY, goldenWidth, goldenHeight, bitmapBuilder);
                            }
                        }
                    }
                }

                // Highlight overlay
                var highlightItemNumber = (Int32)(flags & ActionImageBuilderFlags.DrawBordersForItemWithIndex) >> (Int32)ActionImageBuilderFlags.LastEntryBitIndex;
                // The masked flag bits, shifted down by LastEntryBitIndex, give a 1-based item
                // number where 0 means no highlight; for example, an encoded 3 outlines Items[2].
                if (highlightItemNumber > 0)
                {
                    // The encoded number must not exceed the item count, because it indexes Items
                    // directly.
                    ConvertToGoldenCoordinates(actionIcon.Items[highlightItemNumber - 1], out var x, out var y, out var highlightWidth, out var highlightHeight, width, height);
                    var averageBrightness = (backgroundColor.R + backgroundColor.G + backgroundColor.B) / 3;
                    var borderColor = averageBrightness > 180 ? BitmapColor.Black : BitmapColor.White;
                    bitmapBuilder.DrawRectangle(x, y, highlightWidth, highlightHeight, borderColor);
                }

                return bitmapBuilder.ToImage();
            }
        }

        /// <summary>
        /// Math.Round rounds halves to even by default, so 10.5 becomes 10 and 11.5 becomes 12.
        /// </summary>
        private static Int32 ConvertFontSize(Single baseSize, Double scale)
            => Convert.ToInt32(Math.Round(scale * baseSize));

        /// <summary>
        /// A null image draws nothing. Vector images are rasterized at the target size in
        /// ImageColor, and a transparent ImageColor skips the item entirely. Other images are drawn
        /// as stored, with the item's rotation.
        /// </summary>
        private static void DrawImageItem(
            ActionIconImageItem imageItem,
            Int32 x, Int32 y, Int32 width, Int32 height,
            BitmapBuilder bitmapBuilder)
        {
            if (imageItem.Image != null)
            {
                if (BitmapImageExtensions.IsVectorImage(imageItem.Image))
                {
                    var imageColor = imageItem.ImageColor;
                    if (imageColor.IsTransparent())
                    {
                        return;
                    }

                    var image = BitmapImageExtensions.VectorToBitmap(imageItem.Image, width, height, imageItem.ImageColor);
                    bitmapBuilder.DrawImage(image, x, y, width, height, imageItem.ImageRotation);
                }
                else
                {
                    bitmapBuilder.DrawImage(imageItem.Image, x, y, width, height, imageItem.ImageRotation);
                }
            }
        }

        /// <summary>
        /// This overload reads the item's Area and passes it on.
        /// </summary>
        private static void ConvertToGoldenCoordinates(ActionIconItem item, out Int32 x, out Int32 y, out Int32 width, out Int32 height, Int32 targetWidth, Int32 targetHeight)
            => ConvertToGoldenCoordinates(item.Area, out x, out y, out width, out height, targetWidth, targetHeight);

        /// <summary>
        /// Each coordinate is multiplied by the target size / 57 (ActionIconArea's full size) and
        /// rounded half to even; on a 114-pixel icon, X = 10 maps to 20 and Width = 57 maps to the full 114.
        /// </summary>
        private static void ConvertToGoldenCoordinates(ActionIconArea area, out Int32 x, out Int32 y, out Int32 width, out Int32 height, Int32 targetWidth, Int32 targetHeight)
        {
            // Scaling for Golden Ratio
            var scaleFactorX = targetWidth / 57.0;
            var scaleFactorY = targetHeight / 57.0;
            x = (Int32)Math.Round(area.X * scaleFactorX);
            y = (Int32)Math.Round(area.Y * scaleFactorY);
            width = (Int32)Math.Round(area.Width * scaleFactorX);
            height = (Int32)Math.Round(area.Height * scaleFactorY);
        }
    }
}
