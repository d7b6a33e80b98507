/*
 * A drawing surface for action images over a SkiaSharp bitmap: clear, draw images (placed, or
 * scaled into a box with a rotation), draw wrapped text centred in a box, outline a rectangle, crop,
 * and encode with a final rotation. The default font metrics scale with the image width.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using SkiaSharp;

    public sealed class BitmapBuilder : IDisposable
    {
        // Text shrinks down to this size when it does not fit its box.
        private const Int32 MinimumFontSize = 6;

        // A button label is this many of the per-width default units.
        private const Single LabelUnits = 8;

        private SKBitmap _bitmap;
        private SKCanvas _canvas;

        public BitmapBuilder(PluginImageSize imageSize)
            : this(imageSize.GetWidth(), imageSize.GetHeight())
        {
        }

        public BitmapBuilder(Int32 width, Int32 height)
        {
            this.SetBitmap(NewBitmap(width, height));
        }

        /// <summary>Font size, line height (also the adjustment strip's thickness) and line spacing of a button label.</summary>
        public static (Int32 fontSize, Int32 textWidth, Int32 textHeight) GetDefaultFontMetrics(PluginImageSize imageSize)
        {
            var width = imageSize.GetWidth();
            return ((Int32)Math.Round(GetDefaultFontSize(width) * LabelUnits), (Int32)Math.Round(GetDefaultLineHeight(width) * LabelUnits), (Int32)Math.Round(GetDefaultSpaceHeight(width) * LabelUnits));
        }

        /// <summary>The font size of one unit of text size on an image this wide.</summary>
        public static Single GetDefaultFontSize(Int32 width) => width / 40f;

        public static Single GetDefaultLineHeight(Int32 width) => width / 32f;

        public static Single GetDefaultSpaceHeight(Int32 width) => width / 160f;

        public void Clear(BitmapColor color) => this._canvas.Clear(color.ToSKColor());

        public void DrawImage(BitmapImage image, Int32 x, Int32 y)
        {
            if (image != null)
            {
                this._canvas.DrawBitmap(image.Bitmap, x, y);
            }
        }

        /// <summary>Draws PNG or JPEG bytes at their own size; bytes that are no image draw nothing.</summary>
        public void DrawImage(Byte[] imageBytes, Int32 x, Int32 y)
        {
            using var bitmap = BitmapImageExtensions.Decode(imageBytes);
            if (bitmap != null)
            {
                this._canvas.DrawBitmap(bitmap, x, y);
            }
        }

        public void DrawImage(BitmapImage image, Int32 x, Int32 y, Int32 width, Int32 height, BitmapRotation rotation) => this.DrawScaled(image?.Bitmap, x, y, width, height, rotation);

        public void DrawImage(Byte[] imageBytes, Int32 x, Int32 y, Int32 width, Int32 height, BitmapRotation rotation)
        {
            using var bitmap = BitmapImageExtensions.Decode(imageBytes);
            this.DrawScaled(bitmap, x, y, width, height, rotation);
        }

        /// <summary>
        /// Word-wraps the text to the box width and centres the lines in the box. Lines are
        /// lineHeight apart with spaceHeight between them; when they do not fit, font size, line
        /// height and spacing shrink together, down to a font size of 6. The font is looked up by
        /// family name (the system's match, else its default).
        /// </summary>
        public void DrawText(String text, Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color, Int32 fontSize, Int32 lineHeight, Int32 spaceHeight, String fontName = null)
        {
            if (String.IsNullOrEmpty(text) || width <= 0 || height <= 0 || fontSize <= 0)
            {
                return;
            }

            using var typeface = SKTypeface.FromFamilyName(fontName) ?? SKTypeface.Default;
            using var paint = new SKPaint { Color = color.ToSKColor(), IsAntialias = true };

            for (var size = fontSize; ; size--)
            {
                using var font = new SKFont(typeface, size);
                var scale = (Single)size / fontSize;
                var step = lineHeight > 0 ? lineHeight * scale : font.Spacing;
                var gap = Math.Max(0, spaceHeight) * scale;
                var lines = WrapText(text, font, width, out var widest);
                var blockHeight = (lines.Count * step) + ((lines.Count - 1) * gap);

                if ((blockHeight <= height && widest <= width) || size <= MinimumFontSize)
                {
                    font.GetFontMetrics(out var metrics);
                    this._canvas.Save();
                    this._canvas.ClipRect(new SKRect(x, y, x + width, y + height));
                    var top = y + ((height - blockHeight) / 2);
                    foreach (var line in lines)
                    {
                        var baseline = top + ((step - (metrics.Descent - metrics.Ascent)) / 2) - metrics.Ascent;
                        this._canvas.DrawText(line, x + ((width - font.MeasureText(line)) / 2), baseline, SKTextAlign.Left, font, paint);
                        top += step + gap;
                    }

                    this._canvas.Restore();
                    return;
                }
            }
        }

        /// <summary>A one-pixel outline just inside the box.</summary>
        public void DrawRectangle(Int32 x, Int32 y, Int32 width, Int32 height, BitmapColor color)
        {
            using var paint = new SKPaint { Color = color.ToSKColor(), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
            this._canvas.DrawRect(new SKRect(x + 0.5f, y + 0.5f, x + width - 0.5f, y + height - 0.5f), paint);
        }

        /// <summary>Keeps only the box; the image becomes the box's size.</summary>
        public void Crop(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            var cropped = NewBitmap(width, height);
            using (var canvas = new SKCanvas(cropped))
            {
                canvas.DrawBitmap(this._bitmap, -x, -y);
            }

            this.Dispose();
            this.SetBitmap(cropped);
        }

        public Byte[] ToArray() => BitmapImageExtensions.Encode(this._bitmap, BitmapImageFormat.Png);

        /// <summary>Rotates the image clockwise by the rotation, then encodes it.</summary>
        public Byte[] ToArray(BitmapImageFormat imageFormat, BitmapRotation rotation)
        {
            if (rotation == BitmapRotation.Clockwise0)
            {
                return BitmapImageExtensions.Encode(this._bitmap, imageFormat);
            }

            var swap = rotation.SwapSides();
            using var rotated = NewBitmap(swap ? this._bitmap.Height : this._bitmap.Width, swap ? this._bitmap.Width : this._bitmap.Height);
            using (var canvas = new SKCanvas(rotated))
            {
                canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                canvas.RotateDegrees((Int32)rotation * 90);
                canvas.DrawBitmap(this._bitmap, -this._bitmap.Width / 2f, -this._bitmap.Height / 2f);
            }

            return BitmapImageExtensions.Encode(rotated, imageFormat);
        }

        public BitmapImage ToImage() => new BitmapImage(this._bitmap.Copy());

        public void Dispose()
        {
            this._canvas?.Dispose();
            this._bitmap?.Dispose();
            this._canvas = null;
            this._bitmap = null;
        }

        private static SKBitmap NewBitmap(Int32 width, Int32 height)
        {
            var bitmap = new SKBitmap(new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return bitmap;
        }

        /// <summary>Splits at line breaks, then fills each line with as many words as fit the width.</summary>
        private static List<String> WrapText(String text, SKFont font, Int32 width, out Single widest)
        {
            var lines = new List<String>();
            widest = 0;
            foreach (var paragraph in text.Replace("\r", String.Empty).Split('\n'))
            {
                var line = String.Empty;
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && font.MeasureText(longer) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = longer;
                    }
                }

                lines.Add(line);
            }

            foreach (var line in lines)
            {
                widest = Math.Max(widest, font.MeasureText(line));
            }

            return lines;
        }

        private void SetBitmap(SKBitmap bitmap)
        {
            this._bitmap = bitmap;
            this._canvas = new SKCanvas(bitmap);
        }

        private void DrawScaled(SKBitmap bitmap, Int32 x, Int32 y, Int32 width, Int32 height, BitmapRotation rotation)
        {
            if (bitmap == null || width <= 0 || height <= 0)
            {
                return;
            }

            // The image is drawn turned about the box centre, so a quarter turn fills the box
            // with the image's sides swapped.
            var swap = rotation.SwapSides();
            var drawWidth = swap ? height : width;
            var drawHeight = swap ? width : height;
            using var image = SKImage.FromBitmap(bitmap);
            this._canvas.Save();
            this._canvas.Translate(x + (width / 2f), y + (height / 2f));
            this._canvas.RotateDegrees((Int32)rotation * 90);
            this._canvas.DrawImage(image, new SKRect(-drawWidth / 2f, -drawHeight / 2f, drawWidth / 2f, drawHeight / 2f), BitmapImageExtensions.Sampling);
            this._canvas.Restore();
        }
    }
}
