/*
 * Builds the images shown on device buttons and dials for actions. Each public builder passes a
 * paint callback to CreateImage, which sizes a canvas (swapping width and height when the rotation
 * needs it) and fills the background. It then draws a border chosen from the action name, calls
 * the callback with an inset drawing area, layers overlay masks chosen by flags, optionally crops,
 * and encodes with the rotation. The bitmap and text builders share two helpers that draw the
 * adjustment value either as the whole tile or as a strip beside the main content. Embedded vector
 * icons are rasterised and kept in two static caches keyed by name and size.
 */
namespace Zalbevan
{
    using System;
    using Zalbevan.Service;

    public static class ActionImageBuilder
    {
        /// <summary>
        /// Constructs an ActionImage from a bitmap image
        /// </summary>
        /// <param name="bitmapImage">The bitmap image to create the action image from</param>
        /// <param name="actionName"></param>
        /// <param name="adjustmentValue"></param>
        /// <param name="imageSize"></param>
        /// <param name="bitmapRotation"></param>
        /// <param name="foregroundColor"></param>
        /// <param name="backgroundColor"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static ActionImage GetBitmapImage(BitmapImage bitmapImage, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags) =>
            ActionImageBuilder.GetBitmapImage(bitmapImage, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Png);

        public static ActionImage GetBitmapImage(BitmapImage bitmapImage, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat imageFormat)
        {
            return CreateImage(actionName, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, (bb, x, y, w, h, swap) =>
            {
                // If the contextual wheel flag is set and the value is non-empty, the value
                // replaces the bitmap entirely and the tile is reported as Text, with nothing else
                // drawn.
                if (DrawContextualWheelAdjustmentValue(flags, adjustmentValue, imageSize, x, y, w, h, swap, foregroundColor, bb))
                {
                    return ActionImageType.Text;
                }

                // With no adjustment value the bitmap takes the full size; otherwise it is resized
                // smaller (Width115 to Width60, any other size to Width90) so the value strip
                // still fits.
                if (adjustmentValue == null)
                {
                    bitmapImage.Resize(imageSize);
                }
                else if (imageSize == PluginImageSize.Width115)
                {
                    bitmapImage.Resize(PluginImageSize.Width60);
                }
                else
                {
                    bitmapImage.Resize(PluginImageSize.Width90);
                }

                // Centres the bitmap in the area passed in; for example w = 60 and a bitmap width
                // of 40 moves x right by 10.
                x += (w - bitmapImage.Width) / 2;
                y += (h - bitmapImage.Height) / 2;

                // When a value strip was drawn, the bitmap moves 20 pixels along the strip's axis:
                // left in swapped layouts, up otherwise.
                if (DrawAdjustmentValue(adjustmentValue, imageSize, swap, foregroundColor, bb))
                {
                    if (swap)
                    {
                        x -= 20;
                    }
                    else
                    {
                        y -= 20;
                    }
                }
                bb.DrawImage(bitmapImage, x, y);

                return ActionImageType.Bitmap;
            }, imageFormat);
        }

        public static ActionImage GetTextImage(string displayName, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags) =>
            ActionImageBuilder.GetTextImage(displayName, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Png);

        public static ActionImage GetTextImage(string displayName, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat imageFormat)
        {
            return CreateImage(actionName, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, (bb, x, y, w, h, swap) =>
            {
                if (DrawContextualWheelAdjustmentValue(flags, adjustmentValue, imageSize, x, y, w, h, swap, foregroundColor, bb))
                {
                    return ActionImageType.Text;
                }

                var actionImageType = ActionImageType.Text;

                // An empty or null name is drawn as "?" and reported as Unknown, so callers can
                // tell it apart from a real label.
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = "?";
                    actionImageType = ActionImageType.Unknown;
                }

                // The text box shrinks by 21 pixels, in width when swapped or in height otherwise,
                // so the label box stops short of the value strip.
                if (DrawAdjustmentValue(adjustmentValue, imageSize, swap, foregroundColor, bb))
                {
                    if (swap)
                    {
                        w -= 21;
                    }
                    else
                    {
                        h -= 21;
                    }
                }

                var (fontSize, textWidth, textHeight) = BitmapBuilder.GetDefaultFontMetrics(imageSize);

                bb.DrawText(displayName, x, y, w, h, foregroundColor, fontSize, textWidth, textHeight);

                return actionImageType;
            }, imageFormat);
        }

        /// <summary>
        /// Holds rasterised embedded icons keyed by resource, size and, for one overload, color;
        /// nothing in this class ever clears it, so it grows with each distinct key.
        /// </summary>
        private static readonly DictionaryNoCase<Byte[]> CACHE_BASE_IMAGES = new DictionaryNoCase<Byte[]>();

        /// <summary>
        /// Holds rasterised overlay masks; it is cleared completely once it holds more than 256
        /// entries.
        /// </summary>
        private static readonly DictionaryNoCase<Byte[]> CACHE_MASK_IMAGES = new DictionaryNoCase<Byte[]>();

        /// <summary>
        /// Returns false for a null value or a size other than Width60, Width90 and Width115, and
        /// then draws nothing. Unswapped Width115 traces to a box at (0, 55) as wide as the image
        /// and as tall as the textWidth metric; swapped, the box sits at (55, 0) with the two sides
        /// transposed.
        /// </summary>
        private static bool DrawAdjustmentValue(String adjustmentValue, PluginImageSize imageSize, Boolean swapSides, BitmapColor labelColor, BitmapBuilder b)
        {
            if (adjustmentValue == null)
            {
                return false;
            }

            const Int32 stripEdge = 0;

            var fontMetrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);

            var width = imageSize.GetWidth();

            var stripOffset = imageSize switch
            {
                PluginImageSize.Width60 => 40,
                PluginImageSize.Width90 => 40,
                PluginImageSize.Width115 => 55,
                _ => -1
            };

            if (stripOffset < 0)
            {
                return false;
            }

            // The textWidth metric doubles as the strip's thickness.
            var stripThickness = fontMetrics.textWidth;

            b.DrawText(adjustmentValue, swapSides ? stripOffset : stripEdge, swapSides ? stripEdge : stripOffset, swapSides ? stripThickness : width, swapSides ? width : stripThickness, labelColor, fontMetrics.fontSize, fontMetrics.textWidth, fontMetrics.textHeight);

            return true;
        }

        /// <summary>
        /// Draws the value over the whole inset area instead of a strip; when swapSides is set, the
        /// box's width and height are passed transposed.
        /// </summary>
        private static bool DrawContextualWheelAdjustmentValue(ActionImageBuilderFlags flags, String adjustmentValue, PluginImageSize imageSize, Int32 x, Int32 y, Int32 w, Int32 h, Boolean swapSides, BitmapColor iconColor, BitmapBuilder b)
        {
            if (!flags.HasFlag(ActionImageBuilderFlags.DrawContextualWheelAdjustmentTitle) || String.IsNullOrEmpty(adjustmentValue))
            {
                return false;
            }

            var (fontSize, textWidth, textHeight) = BitmapBuilder.GetDefaultFontMetrics(imageSize);
            b.DrawText(adjustmentValue, x, y, swapSides ? h : w, swapSides ? w : h, iconColor, fontSize, textWidth, textHeight);
            return true;
        }

        /// <summary>
        /// Returns null when the library lacks the image, so callers must handle a missing result.
        /// Default colors are passed, so the background follows CreateImage's flag and validity
        /// rules.
        /// </summary>
        public static ActionImage GetLibraryImage(string imageName, string imageLibrary, string actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            Byte[] imageBytes = null;
            if (!PluginImages.Instance.TryGetImageBytes(imageName, imageLibrary, imageSize, ref imageBytes))
            {
                return null;
            }

            return CreateImage(actionName, imageSize, bitmapRotation, new BitmapColor(), new BitmapColor(),
                flags, (bb, x, y, w, h, swap) =>
                {
                    // Library bytes are drawn at the inset origin without centring or scaling.
                    bb.DrawImage(imageBytes, x, y);
                    return ActionImageType.Bitmap;
                }, BitmapImageFormat.Png);
        }

        public static Byte[] GetEmptyImage(PluginImageSize imageSize, Boolean swapSides) => ActionImageBuilder.GetEmptyImage(imageSize, swapSides, BitmapImageFormat.Png);

        /// <summary>
        /// Produces a black canvas of the image size, encoded with a rotation chosen from
        /// swapSides.
        /// </summary>
        public static Byte[] GetEmptyImage(PluginImageSize imageSize, Boolean swapSides, BitmapImageFormat imageFormat)
        {
            using var builder = new BitmapBuilder(imageSize);
            builder.Clear(BitmapColor.Black);
            return builder.ToArray(imageFormat, swapSides ? BitmapRotation.Clockwise0 : BitmapRotation.Clockwise90);
        }

        public static Byte[] GetUnknownImage(PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder) =>
            ActionImageBuilder.GetUnknownImage(imageSize, swapSides, drawBorder, BitmapImageFormat.Png);

        public static Byte[] GetUnknownImage(PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder, BitmapImageFormat imageFormat) => ActionImageBuilder.GetFullImage("no-entry", imageSize, swapSides, drawBorder, imageFormat);

        /// <summary>
        /// Returns the source bytes unchanged when there is no source or no mask name. Otherwise it
        /// draws the source on a button-sized canvas (transposed when the rotation swaps sides) and
        /// composites a white mask rasterised from the resource named by maskName, cached per name
        /// and size.
        /// </summary>
        public static Byte[] OverlayMask(Byte[] sourceImageBytes, String maskName, PluginImageSize imageSize, BitmapRotation bitmapRotation = BitmapRotation.Clockwise0)
        {
            if (sourceImageBytes == null || String.IsNullOrEmpty(maskName))
            {
                return sourceImageBytes;
            }

            var swapSides = bitmapRotation.SwapSides();
            var width = imageSize.GetButtonWidth();
            var height = imageSize.GetButtonHeight();

            if (swapSides)
            {
                var tmp = width;
                width = height;
                height = tmp;
            }

            Byte[] maskImage = null;
            using var b = new BitmapBuilder(width, height);

            b.DrawImage(sourceImageBytes, 0, 0);

            maskImage = GetMaskImage(maskName, maskName, width, height, BitmapColor.White);

            if (maskImage != null)
            {
                b.DrawImage(maskImage, 0, 0);
            }

            return b.ToArray();
        }

        /// <summary>
        /// Rasterises an embedded icon in black at the full image size, which differs from the
        /// button size used elsewhere, transposing the size when sides swap.
        /// </summary>
        private static Byte[] GetFullImage(String resourceFilename, PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder, BitmapImageFormat imageFormat)
        {
            var sourceImageBytes = ActionImageBuilder.ReadEmbeddedFile(resourceFilename);
            var width = imageSize.GetWidth();
            var height = imageSize.GetHeight();

            if (swapSides)
            {
                (width, height) = (height, width);
            }

            return sourceImageBytes.VectorToBitmap(width, height, BitmapColor.Black).ToArray(imageFormat);
        }

        /// <summary>
        /// Size is part of the key, so each icon is rasterised once per size; for example
        /// "no-entry" at 80 by 80 is stored under "no-entry|80|80".
        /// </summary>
        private static Byte[] GetBaseImage(String resourceFilename, Int32 width, Int32 height)
        {
            var key = $"{resourceFilename}|{width}|{height}";

            if (CACHE_BASE_IMAGES.TryGetValue(key, out var sourceImageBytes))
            {
                return sourceImageBytes;
            }

            sourceImageBytes = ReadEmbeddedFile(resourceFilename);
            sourceImageBytes = sourceImageBytes.VectorToBitmap(width, height).ToArray();
            CACHE_BASE_IMAGES[key] = sourceImageBytes;
            return sourceImageBytes;
        }

        private static Byte[] GetBaseImage(String resourceFilename, Int32 width, Int32 height, BitmapColor color)
        {
            // Adding ARGB to the key keeps the same icon in different colors as separate entries.
            var key = $"{resourceFilename}|{width}|{height}|{color.ARGB}";
            if (CACHE_BASE_IMAGES.TryGetValue(key, out var sourceImageBytes))
            {
                return sourceImageBytes;
            }

            sourceImageBytes = ActionImageBuilder.ReadEmbeddedFile(resourceFilename);
            sourceImageBytes = sourceImageBytes.VectorToBitmap(width, height, color).ToArray();
            CACHE_BASE_IMAGES[key] = sourceImageBytes;
            return sourceImageBytes;
        }

        private static Byte[] GetMaskImage(String resourceFilename, String maskName, Int32 width, Int32 height, BitmapColor color)
        {
            // Color is not part of the key, so a later call with the same name, size and maskName
            // returns bytes rasterised in the first call's color.
            var key = $"{resourceFilename}|{width}|{height}|{maskName}";
            if (CACHE_MASK_IMAGES.TryGetValue(key, out var sourceImageBytes))
            {
                return sourceImageBytes;
            }

            if (ActionImageBuilder.CACHE_MASK_IMAGES.Count > 256)
            {
                ActionImageBuilder.CACHE_MASK_IMAGES.Clear();
            }

            sourceImageBytes = ActionImageBuilder.ReadEmbeddedFile(resourceFilename);
            sourceImageBytes = sourceImageBytes.VectorToBitmap(width, height, color).ToArray();
            CACHE_MASK_IMAGES[key] = sourceImageBytes;
            return sourceImageBytes;
        }

        /// <summary>
        /// Resource names get the namespace prefix and ".svg" suffix; for example "help-mask" reads
        /// "Zalbevan.BelraNix.Icons.help-mask.svg".
        /// </summary>
        private static Byte[] ReadEmbeddedFile(String resourceFilename) => EmbeddedResources.ReadBinaryFile(@"Zalbevan.BelraNix.Icons." + resourceFilename + @".svg");

        private static ActionImage CreateImage(String actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor iconColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, Func<BitmapBuilder, Int32, Int32, Int32, Int32, Boolean, ActionImageType> paint, BitmapImageFormat imageFormat)
        {
            var actionString = new ActionString(actionName);
            var swap = bitmapRotation.SwapSides();
            var width = imageSize.GetButtonWidth();
            var height = imageSize.GetButtonHeight();

            // All drawing happens in already-rotated dimensions; the rotation itself is applied
            // only when the image is encoded at the end.
            if (swap)
            {
                (width, height) = (height, width);
            }

            using var bb = new BitmapBuilder(width, height);

            // Background precedence: ShowFullTileCaption gives transparent, then
            // ShowFullTileBackground gives black, otherwise the given color if valid, else black.
            if (flags.HasFlag(ActionImageBuilderFlags.ShowFullTileCaption))
            {
                backgroundColor = BitmapColor.Transparent;
            }
            else if (flags.HasFlag(ActionImageBuilderFlags.ShowFullTileBackground))
            {
                backgroundColor = BitmapColor.Black;
            }
            else
            {
                backgroundColor = backgroundColor.IsValid() ? backgroundColor : BitmapColor.Black;
            }

            bb.Clear(backgroundColor);

            // The first matching rule picks the border, and ShowFullTileCaption suppresses it; an
            // action matching no rule gets no border.
            if (flags.HasBorder() || flags.NoLicense())
            {
                Byte[] borderImage = null;
                if (flags.HasFlag(ActionImageBuilderFlags.ShowFullTileCaption))
                {
                    borderImage = null;
                }
                else if (actionString.ActionName.EqualsNoCase("undefined"))
                {
                    borderImage = GetBaseImage("no-entry", width, height);
                }
                else if (actionString.ActionName.EqualsNoCase("unknown"))
                {
                    borderImage = GetBaseImage("unknown-border", width, height);
                }
                else if (GenericActions.IsChangePageAction(actionString.ActionName))
                {
                    borderImage = GetBaseImage("change-page-border", width, height);
                }
                else if (!String.IsNullOrEmpty(actionString.ActionParameter) && actionString.PluginName.EqualsNoCase("core")
                    && (actionString.ActionName.EqualsNoCase("sleep") || actionName.EqualsNoCase("SLC_AX_SCREEN_STATE_SLEEP")))
                {
                    borderImage = GetBaseImage("sync/no-sleep", width, height);
                }
                else if (actionString.ActionName.EqualsNoCase("meditate"))
                {
                    borderImage = GetBaseImage("change-page-border", width, height);
                }

                if (borderImage != null)
                {
                    bb.DrawImage(borderImage, 0, 0);
                }
            }

            // Width60 and Width90 give paint an origin of (15, 15) and an area 30 pixels smaller
            // in each dimension; other sizes give the full canvas at (0, 0).
            var hasSwipeArea = imageSize == PluginImageSize.Width60 || imageSize == PluginImageSize.Width90;
            var swipeWidth = hasSwipeArea ? 30 : 0;
            var x = hasSwipeArea ? 15 : 0;

            var actionImageType = paint(bb, x, x, width - swipeWidth, height - swipeWidth, swap);

            // Masks are drawn in this order, so later ones land on top; the help mask ends up
            // above every working mask.
            DrawOverlayMask(ActionImageBuilderFlags.DrawIsWorkingPart2, "working-part2-mask");
            DrawOverlayMask(ActionImageBuilderFlags.DrawIsWorkingPart1, "working-part1-mask");
            DrawOverlayMask(ActionImageBuilderFlags.DrawIsWorking, "working2-mask");
            DrawOverlayMask(ActionImageBuilderFlags.DrawHelp, "help-mask");

            if (flags.HasFlag(ActionImageBuilderFlags.CropImage))
            {
                // Always removes 15 pixels from every side, whatever the size; a width of 120
                // becomes 90.
                bb.Crop(15, 15, width - 30, height - 30);
            }

            return new ActionImage(bb.ToArray(imageFormat, bitmapRotation), actionImageType);

            // Captures flags, width, height and iconColor from the enclosing method. Because
            // actionName is passed as the mask cache's maskName, mask entries are kept per action.
            void DrawOverlayMask(ActionImageBuilderFlags flag, string overlayName)
            {
                if (!flags.HasFlag(flag))
                {
                    return;
                }

                var maskImage = GetMaskImage(overlayName, actionName, width, height, iconColor);

                if (maskImage != null)
                {
                    bb.DrawImage(maskImage, 0, 0);
                }
            }
        }
    }
}
