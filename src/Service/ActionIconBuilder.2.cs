/*
 * Renders an ActionIcon into a bitmap of the requested pixel size. It fills the background first,
 * then paints each visible text or image item over it in list order. The flags can force or
 * replace a transparent background. They can also draw only the first visible image item, or
 * outline one item picked by an index packed into the flag bits. Each item's design-grid area is
 * converted to pixels by GetValues before it is drawn.
 */
namespace Zalbevan.Service;

using System;
using System.Linq;

public static class ActionIconBuilder
{
    public static BitmapImage CreateImage(PluginImageSize imageSize, ActionIcon actionIcon, ActionImageBuilderFlags flags)
    {
        // Pixel dimensions come from the PluginImageSize; the work is done by the int overload.
        var width = imageSize.GetWidth();
        var height = imageSize.GetHeight();

        return CreateImage(width, height, actionIcon, flags);
    }

    /// <summary>
    /// Items are laid out on ActionIconArea's 57x57 design grid and scaled to width and height;
    /// later layers paint over earlier ones.
    /// </summary>
    public static BitmapImage CreateImage(int width, int height, ActionIcon actionIcon, ActionImageBuilderFlags flags)
    {
        using var bitmapBuilder = new BitmapBuilder(width, height);

        // ForceTransparentBackground wins over the icon's own colour. The result can then still be
        // turned black by the next check.
        var backgroundColor = flags.HasFlag(ActionImageBuilderFlags.ForceTransparentBackground) ? BitmapColor.Transparent : actionIcon.BackgroundColor;

        if (backgroundColor.IsTransparent() && flags.HasFlag(ActionImageBuilderFlags.BlackBackgroundForTransparent))
        {
            backgroundColor = BitmapColor.Black;
        }

        // The cleared background also decides the outline colour later, so the flag adjustments
        // above affect that too.
        bitmapBuilder.Clear(backgroundColor);

        if (flags.HasFlag(ActionImageBuilderFlags.UseOnlyImageItems))
        {
            // If no visible image item exists, the early return is skipped and all items are
            // layered as usual.
            if (actionIcon.Items.FirstOrDefault(x => x is ActionIconImageItem { IsVisible: true }) is ActionIconImageItem outsideImage)
            {
                // A fresh ActionIconArea is used instead of the item's own Area, so the image
                // ignores its stored position and size.
                GetValues(new ActionIconArea(), out var x, out var y, out var w, out var h, ref width, ref height);

                if (flags.HasFlag(ActionImageBuilderFlags.RespectAspectRatio) && outsideImage.Image.IsVectorImage())
                {
                    var originalWidth = w;
                    var originalHeight = h;
                    // Vector images shrink to 8/9 and shift by a quarter of the ninth removed. For
                    // example, w 90 becomes 80 and x moves by 10/8 = 1 in integer division.
                    w = w * 8 / 9;
                    h = h * 8 / 9;
                    x += (originalWidth - w) / 8;
                    y += (originalHeight - h) / 8;
                }

                DrawImage(outsideImage, x, y, w, h, bitmapBuilder);
                return bitmapBuilder.ToImage();
            }
        }

        foreach (var item in actionIcon.Items)
        {
            // Skips null entries as well as hidden ones.
            if (item?.IsVisible != true)
            {
                continue;
            }

            GetValues(item, out var x, out var y, out var w, out var h, ref width, ref height);

            if (item is ActionIconTextItem textItem)
            {
                // The item's FontSize becomes a multiplier on the default metrics. A FontSize of
                // 13 gives 15*13/20 = 9.75, and of 20 gives 15.
                var fontSize = 15d * Helpers.MinMax(textItem.FontSize, 1, 30) / 20;
                // The scaled pixel width is cast to PluginImageSize to look up default font
                // metrics.
                var defaultFontSize = BitmapBuilder.GetDefaultFontSize((PluginImageSize)width);
                var lineHeight = ScalePlugin(BitmapBuilder.GetDefaultLineHeight((PluginImageSize)width));
                var spaceHeight = ScalePlugin(BitmapBuilder.GetDefaultSpaceHeight((PluginImageSize)width));

                var textColor = textItem.TextColor;
                //Make transparent text semi-transparent
                if (textColor.A == 0 && textColor.ARGB != 0)
                {
                    textColor = new BitmapColor(textColor, 68);
                }

                bitmapBuilder.DrawText(textItem.Text, x, y, w, h, textColor, ScalePlugin(defaultFontSize), lineHeight, spaceHeight, textItem.FontName);

                // Captures fontSize, so a default metric of 2 at multiplier 9.75 becomes
                // round(19.5) = 20.
                int ScalePlugin(float f)
                {
                    return Convert.ToInt32(Math.Round(f * fontSize));
                }
            }
            else if (item is ActionIconImageItem imageItem)
            {
                DrawImage(imageItem, x, y, w, h, bitmapBuilder);
            }
        }

        //Border for selection

        var selectedItem = ((int)flags & (int)ActionImageBuilderFlags.OutlineSelection) >> 12;
        if (selectedItem > 0)
        {
            // The outline is drawn whether or not that item is visible.
            var actualItem = actionIcon.Items[selectedItem - 1];

            GetValues(actualItem, out var x, out var y, out var w, out var h, ref width, ref height);
            // A channel sum above 382 counts as light, so the outline turns black; otherwise it is
            // white.
            var color = backgroundColor.R + backgroundColor.G + backgroundColor.B > 255 * 3 / 2 ? BitmapColor.Black : BitmapColor.White;
            bitmapBuilder.DrawRectangle(x, y, w, h, color);
        }

        return bitmapBuilder.ToImage();
    }

    private static void DrawImage(ActionIconImageItem imageItem, int x, int y, int w, int h, BitmapBuilder bitmapBuilder)
    {
        // A null Image draws nothing.
        if (imageItem.Image != null)
        {
            BitmapImageBase image;

            //Handle colored svg
            if (imageItem.Image.IsVectorImage())
            {
                var color = imageItem.ImageColor;

                // Vector images are rasterised at w x h, tinted with ImageColor, and skipped
                // entirely when that colour is transparent.
                if (!color.IsTransparent())
                {
                    image = imageItem.Image.VectorToBitmap(w, h, imageItem.ImageColor);
                    bitmapBuilder.DrawImage(image, x, y, w, h, imageItem.ImageRotation);
                }
            }
            else
            {
                // Raster bytes are drawn directly, scaled into the area and rotated.
                bitmapBuilder.DrawImage(imageItem.Image, x, y, w, h, imageItem.ImageRotation);
            }
        }
    }

    private static void GetValues(ActionIconItem item, out int x, out int y, out int w, out int h, ref int width, ref int height)
    {
        GetValues(item.Area, out x, out y, out w, out h, ref width, ref height);
    }

    private static void GetValues(ActionIconArea area, out int x, out int y, out int w, out int h, ref int width, ref int height)
    {
        // X and width scale with width, Y and height with height; on a 114x57 target, X 19 maps to
        // 38 and Y 19 to 19.
        var scale = width / 57d;

        var scaleY = height / 57d;

        // Math.Round rounds midpoints to even by default. On a 90-wide target, X 1 becomes
        // round(1.579) = 2.
        x = (int)Math.Round(area.X * scale);
        y = (int)Math.Round(area.Y * scaleY);
        w = (int)Math.Round(area.Width * scale);
        h = (int)Math.Round(area.Height * scaleY);
    }
}
