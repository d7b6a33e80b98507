namespace Zalbevan
{
    using System;

    /// <summary>
    /// Provides images for all types of display elements.
    /// </summary>
    /// <remarks>
    /// Do not use <see cref="BitmapColor.Transparent"/> and <see cref="BitmapColor.None"/> colors as the parameters directly.
    /// </remarks>
    public static class ActionImageBuilder
    {
        /// <summary>
        /// Gets an <see cref="ActionImage"/> with a bitmap image.
        /// </summary>
        /// <param name="bitmapImage">Bitmap image to draw.</param>
        /// <param name="actionName">Name of the action for which the image is displayed.</param>
        /// <param name="adjustmentValue">Text to be drawn over the bitmap image, aligned to the bottom. e.g. adjustment value. Can be null.</param>
        /// <param name="imageSize">Size enum of the desired image. Size must match the device on which the image will be displayed.</param>
        /// <param name="bitmapRotation">Rotation of the main bitmap plane (this func's output).</param>
        /// <param name="foregroundColor">Main text color in case the text is drawn. <see cref="BitmapColor.Transparent"/> and <see cref="BitmapColor.None"/> colors are not valid for texts.</param>
        /// <param name="backgroundColor">Background color of the image. <see cref="BitmapColor.Transparent"/> is a valid value.</param>
        /// <param name="flags"><see cref="ActionImageBuilderFlags"/> Flags to customize the output image rendering.</param>
        /// <returns>The built action image.</returns>
        public static ActionImage GetBitmapImage(
            BitmapImage bitmapImage,
            String actionName,
            String adjustmentValue,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            BitmapColor foregroundColor,
            BitmapColor backgroundColor,
            ActionImageBuilderFlags flags)
        {
            // Same as the full overload, using BitmapImageFormat.Default as the output format.
            return ActionImageBuilder.GetBitmapImage(bitmapImage, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Default);
        }

        /// <summary>
        /// Gets an <see cref="ActionImage"/> with a bitmap image.
        /// </summary>
        /// <param name="bitmapImage">Bitmap image to draw.</param>
        /// <param name="actionName">Name of the action for which the image is displayed.</param>
        /// <param name="adjustmentValue">Text to be drawn over the bitmap image, aligned to the bottom. e.g. adjustment value. Can be null.</param>
        /// <param name="imageSize">Size enum of the desired image. Size must match the device on which the image will be displayed.</param>
        /// <param name="bitmapRotation">Rotation of the main bitmap plane (this func's output).</param>
        /// <param name="foregroundColor">Main text color in case the text is drawn. <see cref="BitmapColor.Transparent"/> and <see cref="BitmapColor.None"/> colors are not valid for texts.</param>
        /// <param name="backgroundColor">Background color of the image. <see cref="BitmapColor.Transparent"/> is a valid value.</param>
        /// <param name="flags"><see cref="ActionImageBuilderFlags"/> Flags to customize the output image rendering.</param>
        /// <param name="imageFormat">Output format of the image.</param>
        /// <returns>The built action image.</returns>
        public static ActionImage GetBitmapImage(
            BitmapImage bitmapImage,
            String actionName,
            String adjustmentValue,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            BitmapColor foregroundColor,
            BitmapColor backgroundColor,
            ActionImageBuilderFlags flags,
            BitmapImageFormat imageFormat)
        {
            // The callback receives the safe-area origin and the inner size, already swapped when
            // rotated. It returns the type recorded on the resulting ActionImage.
            return ActionImageBuilder.CreateImage(actionName, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags,
                (bitmapBuilder, iconX, iconY, widthWithCopyright, heightWithCopyright, swapSides) => {

                    // When the contextual-wheel flag is set and a value is present, the value text
                    // replaces the icon completely.
                    if (ActionImageBuilder.DrawContextualWheelAdjustmentValue(flags,
                        adjustmentValue, imageSize, iconX, iconY, widthWithCopyright, heightWithCopyright, swapSides,
                        foregroundColor, bitmapBuilder))
                    {
                        // The icon is never drawn on this path.
                        return ActionImageType.AdjustmentValue;
                    }

                    // With no caption the icon fills the requested size. With a caption it shrinks
                    // to leave room below: Width60 for Width116 buttons, Width90 for every other
                    // size.
                    if (adjustmentValue == null)
                    {
                        bitmapImage.Resize(imageSize);
                    }
                    else
                    {
                        if(imageSize == PluginImageSize.Width116)
                        {
                            bitmapImage.Resize(PluginImageSize.Width60);
                        }
                        else
                        {
                            bitmapImage.Resize(PluginImageSize.Width90);
                        }
                    }

                    // This centres the icon in the inner area. For example, a 62-wide area with a
                    // 40-wide icon gives an offset of (62 - 40) / 2 = 11, so iconX becomes 14 + 11
                    // = 25.
                    iconX += (widthWithCopyright - bitmapImage.Width) / 2;
                    iconY += (heightWithCopyright - bitmapImage.Height) / 2;

                    // The caption is drawn first, so the icon must move off it: 10 pixels left
                    // when sides are swapped, otherwise 10 pixels up.
                    if (DrawAdjustmentValue(adjustmentValue, imageSize, swapSides, foregroundColor, bitmapBuilder))
                    {
                        if (swapSides)
                        {
                            iconX -= 10;
                        }
                        else
                        {
                            iconY -= 10;
                        }
                    }

                    // Resize is called on the passed-in bitmap itself, before it is drawn.
                    bitmapBuilder.DrawImage(bitmapImage, iconX, iconY);
                    return ActionImageType.Action;
                },
                imageFormat);
        }

        /// <summary>
        /// Gets an <see cref="ActionImage"/> with a text drawn over the icon.
        /// </summary>
        /// <param name="displayName">Text to be drawn in the middle.</param>
        /// <param name="actionName">Name of the action for which the image is displayed.</param>
        /// <param name="adjustmentValue">Text to be drawn at the bottom of the icon. e.g. adjustment value.</param>
        /// <param name="imageSize">Size enum of the desired image.</param>
        /// <param name="bitmapRotation">Rotation of the main bitmap plane (this func's output).</param>
        /// <param name="foregroundColor">Main text color. <see cref="BitmapColor.Transparent"/> and <see cref="BitmapColor.None"/> colors are not valid for texts.</param>
        /// <param name="backgroundColor">Background color of the image. <see cref="BitmapColor.Transparent"/> is a valid value.</param>
        /// <param name="flags"><see cref="ActionImageBuilderFlags"/> Flags to customize the output image rendering.</param>
        /// <returns>The built action image.</returns>
        public static ActionImage GetTextImage(
            String displayName,
            String actionName,
            String adjustmentValue,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            BitmapColor foregroundColor,
            BitmapColor backgroundColor,
            ActionImageBuilderFlags flags)
        {
            // Same as the full overload, using BitmapImageFormat.Default as the output format.
            return ActionImageBuilder.GetTextImage(displayName, actionName, adjustmentValue, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags, BitmapImageFormat.Default);
        }

        /// <summary>
        /// Gets an <see cref="ActionImage"/> with a text drawn over the icon.
        /// </summary>
        /// <param name="displayName">Text to be drawn in the middle.</param>
        /// <param name="actionName">Name of the action for which the image is displayed.</param>
        /// <param name="adjustmentValue">Text to be drawn at the bottom of the icon. e.g. adjustment value.</param>
        /// <param name="imageSize">Size enum of the desired image.</param>
        /// <param name="bitmapRotation">Rotation of the main bitmap plane (this func's output).</param>
        /// <param name="foregroundColor">Main text color. <see cref="BitmapColor.Transparent"/> and <see cref="BitmapColor.None"/> colors are not valid for texts.</param>
        /// <param name="backgroundColor">Background color of the image. <see cref="BitmapColor.Transparent"/> is a valid value.</param>
        /// <param name="flags"><see cref="ActionImageBuilderFlags"/> Flags to customize the output image rendering.</param>
        /// <param name="imageFormat">Output format of the image.</param>
        /// <returns>The built action image.</returns>
        public static ActionImage GetTextImage(
            String displayName,
            String actionName,
            String adjustmentValue,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            BitmapColor foregroundColor,
            BitmapColor backgroundColor,
            ActionImageBuilderFlags flags,
            BitmapImageFormat imageFormat)
        {
            return ActionImageBuilder.CreateImage(actionName, imageSize, bitmapRotation, foregroundColor, backgroundColor, flags,
                (bitmapBuilder, iconX, iconY, widthWithCopyright, heightWithCopyright, swapSides) => {

                    if (ActionImageBuilder.DrawContextualWheelAdjustmentValue(flags,
                        adjustmentValue, imageSize, iconX, iconY, widthWithCopyright, heightWithCopyright, swapSides,
                        foregroundColor, bitmapBuilder))
                    {
                        return ActionImageType.AdjustmentValue;
                    }

                    // A text button is reported as AdjustmentValue unless its name is missing.
                    var imageType = ActionImageType.AdjustmentValue;
                    // A null or empty name is drawn as a visible marker, and the image is reported
                    // as Invalid.
                    if (String.IsNullOrEmpty(displayName))
                    {
                        displayName = "INVALID!";
                        imageType = ActionImageType.Invalid;
                    }

                    // When a caption was drawn, the text box gives up 20 pixels along the caption
                    // axis so the name does not overlap it.
                    if (ActionImageBuilder.DrawAdjustmentValue(adjustmentValue, imageSize, swapSides, foregroundColor, bitmapBuilder))
                    {
                        if(swapSides)
                        {
                            widthWithCopyright -= 20;
                        }
                        else
                        {
                            heightWithCopyright -= 20;
                        }
                    }

                    var fontMetrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
                    bitmapBuilder.DrawText(displayName, iconX, iconY, widthWithCopyright, heightWithCopyright, foregroundColor, fontMetrics.fontSize, fontMetrics.letterWidth, fontMetrics.lineHeight);
                    return imageType;
                },
                imageFormat);
        }

        /// <summary>
        /// Both caches are static, shared by all callers, and keyed without regard to case.
        /// </summary>
        private static readonly DictionaryNoCase<byte[]> _vectorImageCache = new DictionaryNoCase<byte[]>();
        private static readonly DictionaryNoCase<byte[]> _maskImageCache = new DictionaryNoCase<byte[]>();

        /// <summary>
        /// Returns true only when the caption was actually drawn. It returns false for a null
        /// value, or for any size other than Width60, Width90 or Width116.
        /// </summary>
        private static bool DrawAdjustmentValue(String adjustmentValue, PluginImageSize imageSize, Boolean swapSides, BitmapColor foregroundColor, BitmapBuilder bitmapBuilder)
        {
            if (adjustmentValue == null)
            {
                return false;
            }

            var lastPageNumberY = 0;
            var lastPageNumberImageWidth = imageSize.GetWidth();
            var fontMetrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
            // The caption band starts at y = 44 on 60 and 90 sizes and at y = 90 on 116. Its
            // thickness is one letterWidth.
            var fixedY = imageSize switch
            {
                PluginImageSize.Width60 => 44,
                PluginImageSize.Width90 => 44,
                PluginImageSize.Width116 => 90,
                _ => -1,
            };
            if (fixedY >= 0)
            {
                var letterWidth = fontMetrics.letterWidth;
                // When sides are swapped, x and y swap and so do width and height, turning the
                // bottom band into a vertical strip at x = fixedY.
                bitmapBuilder.DrawText(adjustmentValue, swapSides ? fixedY : lastPageNumberY, swapSides ? lastPageNumberY : fixedY, swapSides ? letterWidth : lastPageNumberImageWidth, swapSides ? lastPageNumberImageWidth : letterWidth, foregroundColor, fontMetrics.fontSize, letterWidth, fontMetrics.lineHeight);
                return true;
            }
            return false;
        }

        private static bool DrawContextualWheelAdjustmentValue(
            ActionImageBuilderFlags flags,
            String adjustmentValue,
            PluginImageSize imageSize,
            Int32 iconX,
            Int32 iconY,
            Int32 widthWithCopyright,
            Int32 heightWithCopyright,
            Boolean swapSides,
            BitmapColor foregroundColor,
            BitmapBuilder bitmapBuilder)
        {
            // This needs both the flag and a non-empty value. An empty string falls through to the
            // normal drawing path.
            if (!flags.HasFlag(ActionImageBuilderFlags.AdjustmentValue1Or2Or3) || String.IsNullOrEmpty(adjustmentValue))
            {
                return false;
            }

            var fontMetrics = BitmapBuilder.GetDefaultFontMetrics(imageSize);
            // The inner width and height are already swapped by the caller when rotated.
            bitmapBuilder.DrawText(adjustmentValue, iconX, iconY, widthWithCopyright, heightWithCopyright, foregroundColor, fontMetrics.fontSize, fontMetrics.letterWidth, fontMetrics.lineHeight);
            return true;
        }

        /// <summary>
        /// Draws a named image from a plugin image library, unscaled, at the top-left corner.
        /// </summary>
        public static ActionImage GetLibraryImage(
            String imageName,
            String imageLibrary,
            String actionName,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            ActionImageBuilderFlags flags)
        {
            // Returns null when the library has no image for this name and size.
            if (!PluginImages.Instance.TryGetImageBytes(imageName, imageLibrary, imageSize, out var imageData))
            {
                return null;
            }

            // Foreground and background are fixed to black. Only the flags affect the background
            // here.
            return ActionImageBuilder.CreateImage(actionName, imageSize, bitmapRotation, BitmapColor.Black, BitmapColor.Black, flags,
                (bitmapBuilder, _, _, _, _, _) => {

                    bitmapBuilder.DrawImage(imageData, 0, 0);
                    return ActionImageType.Action;
                },
                BitmapImageFormat.Default);
        }

        public static Byte[] GetEmptyImage(PluginImageSize imageSize, Boolean swapSides)
        {
            return ActionImageBuilder.GetEmptyImage(imageSize, swapSides, BitmapImageFormat.Default);
        }

        public static Byte[] GetEmptyImage(PluginImageSize imageSize, Boolean swapSides, BitmapImageFormat imageFormat)
        {
            using var bitmapBuilder = new BitmapBuilder(imageSize);
            bitmapBuilder.Clear(BitmapColor.Black);
            // Swapped sides encode with Rotated0, otherwise Rotated90.
            return bitmapBuilder.ToArray(imageFormat, swapSides ? BitmapRotation.Rotated0 : BitmapRotation.Rotated90);
        }

        public static Byte[] GetUnknownImage(PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder)
        {
            return ActionImageBuilder.GetUnknownImage(imageSize, swapSides, drawBorder, BitmapImageFormat.Default);
        }

        public static Byte[] GetUnknownImage(PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder, BitmapImageFormat imageFormat)
        {
            return ActionImageBuilder.GetFullImage("Unknown.rc", imageSize, swapSides, drawBorder, imageFormat);
        }

        /// <summary>
        /// Returns processed base image from the base file.
        /// </summary>
        /// <param name="fileName">Resource file name.</param>
        /// <param name="imageSize">Requested size</param>
        /// <param name="swapSides">Swapping sides is allowed</param>
        private static Byte[] GetFullImage(String fileName, PluginImageSize imageSize, Boolean swapSides, Boolean drawBorder, BitmapImageFormat imageFormat)
        {
            // This result is not cached, unlike GetBaseImage. Width and height are exchanged when
            // sides are swapped.
            var sizeBytes = ActionImageBuilder.ReadEmbeddedFile(fileName);
            var sizeX = imageSize.GetWidth();
            var sizeY = imageSize.GetHeight();

            if (swapSides)
            {
                var tmpSizeX = sizeX;
                sizeX = sizeY;
                sizeY = tmpSizeX;
            }
            // The drawBorder argument does not take part in the rendering here.
            var basicBitmap = sizeBytes.VectorToBitmap(sizeX, sizeY, BitmapColor.Black);

            return basicBitmap.ToArray(imageFormat);
        }

        /// <summary>
        /// Returns processed base image from the base file.
        /// </summary>
        /// <param name="fileName">Resource file name.</param>
        /// <param name="sizeX">Width of the image to be generated</param>
        /// <param name="sizeY">Size of the image to be generated</param>
        private static Byte[] GetBaseImage(String fileName, Int32 sizeX, Int32 sizeY)
        {
            // The key has the form "name_width_height", for example "BaseNextPage.rc_80_80".
            String cacheKey = $"{fileName}_{sizeX}_{sizeY}";
            if (!ActionImageBuilder._vectorImageCache.TryGetValue(cacheKey, out var sizeBytes))
            {
                // The file is read and rasterised only on a miss. The cache is never trimmed.
                sizeBytes = ActionImageBuilder.ReadEmbeddedFile(fileName);

                // Resize and store cache
                sizeBytes = sizeBytes.VectorToBitmap(sizeX, sizeY).ToArray();
                ActionImageBuilder._vectorImageCache[cacheKey] = sizeBytes;
            }

            return sizeBytes;
        }

        /// <summary>
        /// Returns processed base image from the base file.
        /// </summary>
        /// <param name="fileName">Resource file name.</param>
        /// <param name="sizeX">Width of the image to be generated</param>
        /// <param name="sizeY">Size of the image to be generated</param>
        /// <param name="fillColor">Mask color of the overlay image</param>
        private static Byte[] GetBaseImage(String fileName, Int32 sizeX, Int32 sizeY, BitmapColor fillColor)
        {
            // The ARGB suffix keeps different fill colours apart. It also keeps these entries from
            // matching the uncoloured overload, which shares the same cache.
            String cacheKey = $"{fileName}_{sizeX}_{sizeY}_{fillColor.ARGB}";
            if (!ActionImageBuilder._vectorImageCache.TryGetValue(cacheKey, out var sizeBytes))
            {
                sizeBytes = ActionImageBuilder.ReadEmbeddedFile(fileName);

                // Resize and store cache
                sizeBytes = sizeBytes.VectorToBitmap(sizeX, sizeY, fillColor).ToArray();
                ActionImageBuilder._vectorImageCache[cacheKey] = sizeBytes;
            }

            return sizeBytes;
        }

        private static Byte[] GetMaskImage(String fileName, String overlayImageText, Int32 sizeX, Int32 sizeY, BitmapColor fillColor)
        {
            // Check memory cache
            String cacheKey = $"{fileName}_{sizeX}_{sizeY}_{overlayImageText}";
            if (!ActionImageBuilder._maskImageCache.TryGetValue(cacheKey, out var rawData))
            {
                // Prevent memory leaks
                if (ActionImageBuilder._maskImageCache.Count > 64)
                {
                    ActionImageBuilder._maskImageCache.Clear();
                }

                rawData = ActionImageBuilder.ReadEmbeddedFile(fileName);

                rawData = rawData.VectorToBitmap(sizeX, sizeY, fillColor).ToArray();
                ActionImageBuilder._maskImageCache[cacheKey] = rawData;
            }

            return rawData;
        }

        private static Byte[] ReadEmbeddedFile(String fileName)
        {
            // The name, which callers give with its ".rc" suffix, gains a prefix, so "Unknown.rc" is
            // looked up as "BelraNix.Icons.Unknown.rc".
            return EmbeddedResources.ReadBinaryFile("BelraNix.Icons." + fileName);
        }

        /// <summary>
        /// Common pipeline: background, optional base image, callback content, overlays, optional
        /// crop, then encode with rotation.
        /// </summary>
        private static ActionImage CreateImage(
            String actionName,
            PluginImageSize imageSize,
            BitmapRotation bitmapRotation,
            BitmapColor foregroundColor,
            BitmapColor backgroundColor,
            ActionImageBuilderFlags flags,
            Func<BitmapBuilder, Int32, Int32, Int32, Int32, Boolean, ActionImageType> vectorImageFunc,
            BitmapImageFormat imageFormat)
        {
            // Prepare the image
            var actionString = new ActionString(actionName);
            // When the rotation swaps sides, the canvas is laid out with width and height
            // exchanged, and the rotation is applied only at encode time.
            var swapSides = bitmapRotation.SwapSides();
            var widthWithCopyright = imageSize.GetButtonWidth();
            var heightWithCopyright = imageSize.GetButtonHeight();
            if(swapSides)
            {
                var tmp = widthWithCopyright;
                widthWithCopyright = heightWithCopyright;
                heightWithCopyright = tmp;
            }

            using var bitmapBuilder = new BitmapBuilder(widthWithCopyright, heightWithCopyright);
            // Background priority: the transparent flag, then the black flag, then black in place
            // of an invalid colour.
            if (flags.HasFlag(ActionImageBuilderFlags.TransparentBackground))
            {
                backgroundColor = BitmapColor.Transparent;
            }
            else if (flags.HasFlag(ActionImageBuilderFlags.UseBlackBackgroundColor))
            {
                backgroundColor = BitmapColor.Black;
            }
            else if (!backgroundColor.IsValid())
            {
                backgroundColor = BitmapColor.Black;
            }
            bitmapBuilder.Clear(backgroundColor);

            // Base images are drawn only when a border or NoLicense is requested, and never on a
            // transparent background.
            if (flags.HasBorder() || flags.NoLicense())
            {
                // Get the appropriate base image for important actions
                Byte[] baseImage = null;
                if (!flags.HasFlag(ActionImageBuilderFlags.TransparentBackground))
                {
                    if (actionString.ActionName.EqualsNoCase("NextPage"))
                    {
                        baseImage = ActionImageBuilder.GetBaseImage(sizeX: widthWithCopyright, sizeY: heightWithCopyright, fileName: "BaseNextPage.rc");
                    }
                    else if (actionString.ActionName.EqualsNoCase("PreviousPage"))
                    {
                        baseImage = ActionImageBuilder.GetBaseImage(fileName: "BasePreviousPage.rc", sizeX: widthWithCopyright, sizeY: heightWithCopyright);
                    }
                    else if (GenericActions.IsChangePageAction(actionString.ActionName))
                    {
                        baseImage = ActionImageBuilder.GetBaseImage(fileName: "BaseCurrentPage.rc", sizeX: widthWithCopyright, sizeY: heightWithCopyright);
                    }
                    else if (!String.IsNullOrEmpty(actionString.ActionParameter) && actionString.PluginName.EqualsNoCase("BarRaiser")
                        && (actionString.ActionName.EqualsNoCase("BarRaiser/ChangeCurrentPage") || actionName.EqualsNoCase("ShowNthPageOfN")))
                    {
                        baseImage = ActionImageBuilder.GetBaseImage(fileName: "BaseLeftRightArrow.rc", sizeX: widthWithCopyright, sizeY: heightWithCopyright);
                    }
                    else if (actionString.ActionName.EqualsNoCase("Back"))
                    {
                        baseImage = ActionImageBuilder.GetBaseImage(sizeX: widthWithCopyright, sizeY: heightWithCopyright, fileName: "BaseCurrentPage.rc");
                    }
                }

                // Draw base image only when needed
                if (baseImage != null)
                {
                    bitmapBuilder.DrawImage(baseImage, 0, 0);
                }
            }

            var iconX = 0;
            var iconY = 0;
            var iconMargin = 0;
            // Sizes 90 and 60 keep a 14-pixel margin on every side, which is why iconMargin is 2 ×
            // 14 = 28. Other sizes use the full canvas.
            if (imageSize is PluginImageSize.Width90 or PluginImageSize.Width60)
            {
                // Add safe area around the edge.
                iconX = 14;
                iconY = 14;
                iconMargin = 28;
            }

            // The overlay is rasterised in the foreground colour and cached by action name.
            void DrawOverlayImage(ActionImageBuilderFlags overlayFlag, String fileName)
            {
                if (flags.HasFlag(overlayFlag))
                {
                    var overlayImage = ActionImageBuilder.GetMaskImage(fileName, actionName, widthWithCopyright, heightWithCopyright, foregroundColor);
                    if (overlayImage != null)
                    {
                        bitmapBuilder.DrawImage(overlayImage, 0, 0);
                    }
                }
            }

            // Content is drawn before the overlays, so overlays always sit on top of it.
            var imageType = vectorImageFunc(bitmapBuilder, iconX, iconY, widthWithCopyright - iconMargin, heightWithCopyright - iconMargin, swapSides);

            DrawOverlayImage(ActionImageBuilderFlags.ModExclude, "IconModExclude.rc");
            DrawOverlayImage(ActionImageBuilderFlags.Copyright, "IconCopyright.rc");
            DrawOverlayImage(ActionImageBuilderFlags.Loading, "IconLoading.rc");
            DrawOverlayImage(ActionImageBuilderFlags.Modifiable, "IconModifiable.rc");

            if(flags.HasFlag(ActionImageBuilderFlags.CropToSafeArea))
            {
                // The crop uses the same 14 and 28 pixel margins for every size, including those
                // that had no safe area.
                bitmapBuilder.Crop(14, 14, widthWithCopyright - 28, heightWithCopyright - 28);
            }

            // Rotation is applied only here, when the image is encoded.
            return new ActionImage(bitmapBuilder.ToArray(imageFormat, bitmapRotation), imageType);
        }
    }
}
