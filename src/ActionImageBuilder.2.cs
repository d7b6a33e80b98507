/*
 * Renders action button images into encoded byte arrays. Every public image builder funnels into
 * CreateImage. CreateImage sizes a BitmapBuilder to the button, swapping width and height when the
 * rotation swaps sides. It then fills the background, may draw a base picture chosen from the
 * action name, and runs a caller-supplied drawing callback inside an inset area. Last, it overlays
 * colour masks picked by flags and encodes the result with the requested format and rotation. The
 * bitmap and text callbacks share DrawContextualWheelAdjustmentValue and DrawAdjustmentValue for
 * placing an adjustment value string, and rendered vector images are kept in two static caches
 * keyed by name and pixel size.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;

    public static class ActionImageBuilder
    {
        /// <summary>
        /// Rendered mask bitmaps keyed by folder name, size and mask name; GetMaskImage empties it
        /// once it holds more than ten entries, so it never holds more than eleven.
        /// </summary>
        private static readonly DictionaryNoCase<byte[]> maskCache = new DictionaryNoCase<byte[]>();

        /// <summary>
        /// Rendered base images from both GetBaseImage overloads, keyed by resource name and size
        /// (plus colour for the coloured overload); entries are never removed.
        /// </summary>
        private static readonly DictionaryNoCase<byte[]> vectorCache = new DictionaryNoCase<byte[]>();

        /// <summary>
        /// Defaults the output format to JPEG.
        /// </summary>
        public static ActionImage GetBitmapImage(BitmapImage bitmapImage, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags)
            => GetBitmapImage(bitmapImage, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Jpeg);

        public static ActionImage GetBitmapImage(BitmapImage bitmapImage, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat imageFormat)
            => CreateImage(
                actionName,
                imageSize,
                bitmapRotation,
                foregroundColor,
                backgroundColor,
                flags,
                (bitmapBuilder, x, y, width, height, swapImage) =>
                {
                    // When the whole-image adjustment flag is set and the value is non-empty, only
                    // that text is drawn and the bitmap is skipped entirely.
                    if (DrawContextualWheelAdjustmentValue(flags, adjustmentValue, imageSize, x, y, width, height, swapImage, foregroundColor, bitmapBuilder))
                    {
                        return ActionImageType.JustText;
                    }

                    // Without an adjustment value the bitmap is resized to the full image size;
                    // with one it is resized to the Width90px size on 360px images, or Width60px
                    // otherwise, leaving room for the value text.
                    if (adjustmentValue == null)
                    {
                        bitmapImage.Resize(imageSize);
                    }
                    else if (imageSize == PluginImageSize.Width360px)
                    {
                        bitmapImage.Resize(PluginImageSize.Width90px);
                    }
                    else
                    {
                        bitmapImage.Resize(PluginImageSize.Width60px);
                    }

                    // Centres the bitmap in the area handed in by CreateImage using integer
                    // division; e.g. an area 75 wide starting at x 14 with a 60-wide bitmap gives
                    // x = 14 + 7 = 21.
                    x += (width - bitmapImage.Width) / 2;
                    y += (height - bitmapImage.Height) / 2;

                    // If the value text was drawn, the bitmap moves 20 pixels away from it: left
                    // when sides are swapped, up otherwise.
                    if (DrawAdjustmentValue(adjustmentValue, imageSize, swapImage, foregroundColor, bitmapBuilder))
                    {
                        if (swapImage)
                        {
                            x -= 20;
                        }
                        else
                        {
                            y -= 20;
                        }
                    }

                    bitmapBuilder.DrawImage(bitmapImage, x, y);

                    // CreateImage stores this type in the returned ActionImage.
                    return ActionImageType.BitmapImageAndForegroundText;
                },
                imageFormat);

        public static ActionImage GetTextImage(string displayName, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags)
            => GetTextImage(displayName, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Jpeg);

        public static ActionImage GetTextImage(string displayName, string actionName, string adjustmentValue, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, BitmapImageFormat imageFormat)
            => CreateImage(
                actionName,
                imageSize,
                bitmapRotation,
                foregroundColor,
                backgroundColor,
                flags,
                (bitmapBuilder, x, y, width, height, swapImage) =>
                {
                    // With the whole-image value drawn, the display name is not drawn at all.
                    if (DrawContextualWheelAdjustmentValue(flags, adjustmentValue, imageSize, x, y, width, height, swapImage, foregroundColor, bitmapBuilder))
                    {
                        return ActionImageType.JustText;
                    }

                    var imageType = ActionImageType.JustText;
                    // Null or empty names are drawn as Unknown, and the returned type becomes
                    // UnknownText instead of JustText.
                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = "Unknown";
                        imageType = ActionImageType.UnknownText;
                    }

                    // Reserves 25 pixels for a drawn value text by shrinking the text box: its
                    // width when sides are swapped, its height otherwise; the box keeps its
                    // origin.
                    if (DrawAdjustmentValue(adjustmentValue, imageSize, swapImage, foregroundColor, bitmapBuilder))
                    {
                        if (swapImage)
                        {
                            width -= 25;
                        }
                        else
                        {
                            height -= 25;
                        }
                    }

                    // Font size, padding and vertical offset come from the default metrics for
                    // this image size.
                    var metrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
                    bitmapBuilder.DrawText(displayName, x, y, width, height, foregroundColor, metrics.FontSize, metrics.Padding, metrics.TextVerticalOffset);

                    return imageType;
                },
                imageFormat);

        /// <summary>
        /// Draws the value as a strip at a fixed offset along one axis and returns whether anything
        /// was drawn, which tells both callbacks to make room for it.
        /// </summary>
        private static bool DrawAdjustmentValue(string adjustmentValue, PluginImageSize imageSize, bool swapImage, BitmapColor foregroundColor, BitmapBuilder bitmapBuilder)
        {
            if (adjustmentValue == null)
            {
                return false;
            }

            var metrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
            const int padding = 0;
            var imageWidth = imageSize.GetWidth();
            // Strip offset per size; any size not listed maps to -1, which skips drawing. E.g. a
            // 360px image without swapping puts the strip at y 287, with swapping at x 293.
            var pos = swapImage
                ? imageSize switch
                {
                    PluginImageSize.Width90px => 78,
                    PluginImageSize.Width60px => 78,
                    PluginImageSize.Width360px => 293,
                    _ => -1,
                }
                : imageSize switch
                {
                    PluginImageSize.Width90px => 78,
                    PluginImageSize.Width60px => 78,
                    PluginImageSize.Width360px => 287,
                    _ => -1,
                };
            if (pos < 0)
            {
                return false;
            }

            // The strip's thickness equals the font size and its length equals the image width;
            // with swapped sides the two are exchanged, so the strip runs vertically at x = pos
            // instead of horizontally at y = pos.
            var imageHeight = metrics.FontSize;
            bitmapBuilder.DrawText(adjustmentValue, swapImage ? pos : padding, swapImage ? padding : pos, swapImage ? imageHeight : imageWidth, swapImage ? imageWidth : imageHeight, foregroundColor, metrics.FontSize, metrics.Padding, metrics.TextVerticalOffset);

            return true;
        }

        /// <summary>
        /// Draws the adjustment value across the whole area given by CreateImage; returns false
        /// without drawing unless the flag is set and the text is non-empty.
        /// </summary>
        private static bool DrawContextualWheelAdjustmentValue(ActionImageBuilderFlags flags, string adjustment, PluginImageSize imageSize, int x, int y, int width, int height, bool swapImage, BitmapColor foregroundColor, BitmapBuilder bitmapBuilder)
        {
            if (!flags.HasFlag(ActionImageBuilderFlags.AdjustmentValueOnAllImage) || string.IsNullOrEmpty(adjustment))
            {
                return false;
            }

            var metrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
            bitmapBuilder.DrawText(adjustment, x, y, swapImage ? height : width, swapImage ? width : height, foregroundColor, metrics.FontSize, metrics.Padding, metrics.TextVerticalOffset);

            return true;
        }

        /// <summary>
        /// Returns null when the named image is not in the library; otherwise its bytes are drawn
        /// unscaled at the inset origin. Default BitmapColor values are passed, so the background
        /// depends on the flags and on whether that default counts as valid.
        /// </summary>
        public static ActionImage GetLibraryImage(string imageName, string imageLibrary, string actionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, ActionImageBuilderFlags flags)
        {
            if (!PluginImages.Instance.TryGetImageBytes(imageName, imageLibrary, imageSize, out var bytes))
            {
                return null;
            }

            return CreateImage(
                actionName,
                imageSize,
                bitmapRotation,
                new BitmapColor(),
                new BitmapColor(),
                flags,
                (bitmapBuilder, x, y, width, height, swapImage) =>
                {
                    bitmapBuilder.DrawImage(bytes, x, y);
                    return ActionImageType.BitmapImageAndForegroundText;
                },
                BitmapImageFormat.Jpeg);

        }

        /// <summary>
        /// Defaults the output format to JPEG.
        /// </summary>
        public static byte[] GetEmptyImage(PluginImageSize imageSize, bool swapSides)
            => GetEmptyImage(imageSize, swapSides, BitmapImageFormat.Jpeg);

        /// <summary>
        /// Produces an all-black image; swapSides true encodes it with no rotation, false with a
        /// clockwise 90 degree rotation.
        /// </summary>
        public static byte[] GetEmptyImage(PluginImageSize imageSize, bool swapSides, BitmapImageFormat imageFormat)
        {
            using (var bitmapBuilder = new BitmapBuilder(imageSize))
            {
                bitmapBuilder.Clear(BitmapColor.Black);
                return bitmapBuilder.ToArray(imageFormat, swapSides ? BitmapRotation.None : BitmapRotation.Clockwise90);
            }
        }

        public static byte[] GetUnknownImage(PluginImageSize imageSize, bool swapSides, bool drawBorder)
            => GetUnknownImage(imageSize, swapSides, drawBorder, BitmapImageFormat.Jpeg);

        /// <summary>
        /// Renders the embedded unknown-image vector over the full image size on black.
        /// </summary>
        public static byte[] GetUnknownImage(PluginImageSize imageSize, bool swapSides, bool drawBorder, BitmapImageFormat imageFormat)
            => GetFullImage("Zalbevan.UnknownImage.svg", imageSize, swapSides, drawBorder, imageFormat);

        /// <summary>
        /// Draws the source image at the origin of a button-sized canvas and lays the mask,
        /// rendered in white, over it. A null source or empty mask name returns the source
        /// unchanged. The rotation only decides whether width and height swap, and output uses
        /// ToArray's default format.
        /// </summary>
        public static byte[] OverlayMask(byte[] sourceImageBytes, string maskName, PluginImageSize imageSize, BitmapRotation bitmapRotation = BitmapRotation.None)
        {
            if (sourceImageBytes == null || string.IsNullOrEmpty(maskName))
            {
                return sourceImageBytes;
            }

            var swapSides = bitmapRotation.SwapSides();
            var width = imageSize.GetButtonWidth();
            var height = imageSize.GetButtonHeight();

            if (swapSides)
            {
                var tmpHeight = width;
                width = height;
                height = tmpHeight;
            }

            using (var imageBuilder = new BitmapBuilder(width, height))
            {
                imageBuilder.DrawImage(sourceImageBytes, 0, 0);
                // maskName fills both the folder and mask arguments, so it selects the embedded
                // resource and forms the cache key.
                var maskBytes = GetMaskImage(maskName, maskName, width, height, BitmapColor.White);
                if (maskBytes != null)
                {
                    imageBuilder.DrawImage(maskBytes, 0, 0);
                }
                return imageBuilder.ToArray();
            }
        }

        /// <summary>
        /// Reads and renders the resource on every call with nothing cached, and sizes it from the
        /// plain image size rather than the button size.
        /// </summary>
        private static byte[] GetFullImage(string imageName, PluginImageSize imageSize, bool swapSides, bool drawBorder, BitmapImageFormat imageFormat)
        {
            var bytes = EmbeddedResources.ReadBinaryFile(imageName);
            var width = imageSize.GetWidth();
            var height = imageSize.GetHeight();
            if (swapSides)
            {
                var tmpHeight = width;
                width = height;
                height = tmpHeight;
            }
            return bytes.VectorToBitmap(width, height, BitmapColor.Black).ToArray(imageFormat);
        }

        private static byte[] GetBaseImage(string imageName, int width, int height)
        {
            // E.g. a 90 by 90 request for X.svg uses the key X.svg.90.90, so each name and size
            // pair is rendered once and then served from the cache.
            var key = $"{imageName}.{width}.{height}";
            if (!vectorCache.TryGetValue(key, out var bytes))
            {
                bytes = EmbeddedResources.ReadBinaryFile(imageName);
                bytes = bytes.VectorToBitmap(width, height).ToArray();
                vectorCache[key] = bytes;
            }

            return bytes;
        }

        private static byte[] GetBaseImage(string imageName, int width, int height, BitmapColor color)
        {
            // The ARGB part keeps coloured entries apart from uncoloured ones in the shared
            // vectorCache, and the same vector in two colours takes two entries.
            var key = $"{imageName}.{width}.{height}.{color.ARGB}";
            if (!vectorCache.TryGetValue(key, out var bytes))
            {
                bytes = EmbeddedResources.ReadBinaryFile(imageName);
                bytes = bytes.VectorToBitmap(width, height, color).ToArray();
                vectorCache[key] = bytes;
            }

            return bytes;
        }

        private static byte[] GetMaskImage(string folderName, string maskName, int imageWidth, int imageHeight, BitmapColor color)
        {
            var key = $"{folderName}.{imageWidth}.{imageHeight}.{maskName}";
            if (!maskCache.TryGetValue(key, out var bytes))
            {
                // Once more than ten masks are cached, the whole cache is dropped before the new
                // one is added; e.g. the twelfth distinct mask clears eleven entries and leaves
                // only itself.
                if (maskCache.Count > 10)
                {
                    maskCache.Clear();
                }

                // ReadEmbeddedFile builds the resource path from folderName by adding a fixed
                // prefix and the .svg extension.
                bytes = ReadEmbeddedFile($"{folderName}");
                bytes = bytes.VectorToBitmap(imageWidth, imageHeight, color).ToArray();
                maskCache[key] = bytes;
            }

            return bytes;
        }

        private static byte[] ReadEmbeddedFile(string simpleName)
            => EmbeddedResources.ReadBinaryFile("Zalbevan.X.Y." + simpleName + ".svg");

        /// <summary>
        /// builder receives the canvas, an inset origin x and y, the usable width and height, and
        /// whether sides are swapped, and returns the ActionImageType stored in the result. The
        /// canvas is disposed in the finally block even when the callback throws.
        /// </summary>
        private static ActionImage CreateImage(string inputActionName, PluginImageSize imageSize, BitmapRotation bitmapRotation, BitmapColor foregroundColor, BitmapColor backgroundColor, ActionImageBuilderFlags flags, Func<BitmapBuilder, int, int, int, int, bool, ActionImageType> builder, BitmapImageFormat imageFormat)
        {
            var actionName = inputActionName;

            var actionString = new ActionString(actionName);

            var swapSides = bitmapRotation.SwapSides();

            var imageWidth = imageSize.GetButtonWidth();
            var imageHeight = imageSize.GetButtonHeight();

            // Canvas dimensions follow the rotation, so callbacks and masks all draw in that
            // swapped frame; the rotation itself is applied only when encoding.
            if (swapSides)
            {
                var tmpHeight = imageWidth;
                imageWidth = imageHeight;
                imageHeight = tmpHeight;
            }

            var imageBuilder = new BitmapBuilder(imageWidth, imageHeight);

            // Local helper closing over flags, actionName, the canvas size and foregroundColor. It
            // draws the mask resource named by folderName, tinted with the foreground colour, only
            // when its flag is set.
            void DrawMask(ActionImageBuilderFlags flag, string folderName)
            {
                if (!flags.HasFlag(flag))
                {
                    return;
                }

                var bytes = GetMaskImage(folderName, actionName, imageWidth, imageHeight, foregroundColor);
                if (bytes != null)
                {
                    imageBuilder.DrawImage(bytes, 0, 0);
                }
            }

            try
            {
                // Precedence: the transparent flag wins, then the black flag, then black as the
                // fallback for an invalid colour.
                if (flags.HasFlag(ActionImageBuilderFlags.DrawBlackAsTransparent))
                {
                    backgroundColor = BitmapColor.Transparent;
                }
                else if (flags.HasFlag(ActionImageBuilderFlags.DrawBlackAsBlack))
                {
                    backgroundColor = BitmapColor.Black;
                }
                else if (!backgroundColor.IsValid())
                {
                    backgroundColor = BitmapColor.Black;
                }

                imageBuilder.Clear(backgroundColor);


                // A base picture is picked from the parsed action name only when a border flag is
                // set and the transparent flag is off. The first matching rule wins, and no match
                // leaves just the background.
                if (flags.HasBorder() || flags.NoLicense())
                {
                    var imageBytes = default(byte[]);

                    if (!flags.HasFlag(ActionImageBuilderFlags.DrawBlackAsTransparent))
                    {
                        if (actionString.ActionName.EqualsNoCase(GenericActions.KnownCommands.OpenUrl))
                        {
                            imageBytes = GetBaseImage("Zalbevan.WebPageImage.svg", imageWidth, imageHeight);
                        }
                        else if (actionString.ActionName.EqualsNoCase(GenericActions.KnownCommands.LaunchApp))
                        {
                            imageBytes = GetBaseImage("Zalbevan.LaunchAppImage.svg", imageWidth, imageHeight);
                        }
                        else if (GenericActions.IsChangePageAction(actionString.ActionName))
                        {
                            imageBytes = GetBaseImage("Zalbevan.ChangePageImage.svg", imageWidth, imageHeight);
                        }
                        else if (!String.IsNullOrEmpty(actionString.ActionParameter) && actionString.PluginName.EqualsNoCase("Zalbevan")
                            && (actionString.ActionName.EqualsNoCase("Action Slider") || inputActionName.EqualsNoCase("Zalbevan Plugin.For Blue Microphones Yeti X.Controls.Action Slider")))
                        {
                            imageBytes = GetBaseImage("Zalbevan.ActionSliderImage.svg", imageWidth, imageHeight);
                        }
                        else if (actionString.ActionName.EqualsNoCase("Swap"))
                        {
                            imageBytes = GetBaseImage("Zalbevan.ChangePageImage.svg", imageWidth, imageHeight);
                        }
                    }

                    if (imageBytes != null)
                    {
                        imageBuilder.DrawImage(imageBytes, 0, 0);
                    }
                }

                // 60px and 90px sizes give the callback an area inset to 14,14 and shrunk by 15
                // each way; other sizes get the full canvas from 0,0. E.g. an 80-wide canvas
                // leaves the callback 65.
                var scaler = imageSize == PluginImageSize.Width60px ? 6 : imageSize == PluginImageSize.Width90px ? 9 : 0;
                var drawOffset = scaler != 0 ? 14 : 0;
                var cropSize = scaler != 0 ? 15 : 0;

                var bitmapType = builder(imageBuilder, drawOffset, drawOffset, imageWidth - cropSize, imageHeight - cropSize, swapSides);

                // Masks are drawn after the callback so they lie on top; each flag that is set
                // adds its layer in this order.
                DrawMask(ActionImageBuilderFlags.DrawBlackAsTransparentToGray, "Zalbevan.MaskFill");
                DrawMask(ActionImageBuilderFlags.DrawBlackAsTransparentToGreen, "Zalbevan.MaskGreen");
                DrawMask(ActionImageBuilderFlags.DrawBlackAsTransparentToOrange, "Zalbevan.MaskOrange");
                DrawMask(ActionImageBuilderFlags.DrawBlackAsTransparentToPurple, "Zalbevan.MaskPurple");

                // Crops with the same 14 offset and 15 reduction used for the callback area.
                if (flags.HasFlag(ActionImageBuilderFlags.DoNotAddBorderButUseBlueLicenseImage))
                {
                    imageBuilder.Crop(14, 14, imageWidth - 15, imageHeight - 15);
                }

                // Encoding applies the requested format and the original rotation.
                return new ActionImage(imageBuilder.ToArray(imageFormat, bitmapRotation), bitmapType);
            }
            finally
            {
                imageBuilder?.Dispose();
            }

        }
    }
}
