/*
 * Image helpers on byte arrays: decoding PNG/JPEG bytes, telling SVG text from raster data and
 * rasterising SVG (Svg.Skia) at a size, optionally tinted with one colour.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Text;
    using SkiaSharp;
    using Svg.Skia;

    public static class BitmapImageExtensions
    {
        internal static readonly SKSamplingOptions Sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

        /// <summary>Decodes PNG or JPEG bytes; null when the bytes are null or not an image.</summary>
        public static BitmapImage ToImage(this Byte[] imageBytes)
        {
            var bitmap = Decode(imageBytes);
            return bitmap == null ? null : new BitmapImage(bitmap);
        }

        /// <summary>True for SVG text: the data starts with '&lt;' (after a BOM or blanks) and has an svg element near its start.</summary>
        public static Boolean IsVectorImage(this Byte[] imageBytes)
        {
            if (imageBytes == null)
            {
                return false;
            }

            var head = Encoding.UTF8.GetString(imageBytes, 0, Math.Min(imageBytes.Length, 4096)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return head.StartsWith("<") && head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
        }

        public static BitmapImage VectorToBitmap(this Byte[] imageBytes, Int32 width, Int32 height) => imageBytes.VectorToBitmap(width, height, new BitmapColor());

        /// <summary>
        /// Draws the SVG centred in a transparent width x height image, scaled to fit. A valid tint
        /// paints every drawn pixel in that colour, keeping its coverage. Null or unreadable data
        /// gives the transparent image, never null.
        /// </summary>
        public static BitmapImage VectorToBitmap(this Byte[] imageBytes, Int32 width, Int32 height, BitmapColor tint)
        {
            var bitmap = new SKBitmap(new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);

            if (imageBytes.IsVectorImage())
            {
                try
                {
                    using var svg = new SKSvg();
                    using var stream = new MemoryStream(imageBytes);
                    var picture = svg.Load(stream);
                    var bounds = picture?.CullRect ?? SKRect.Empty;
                    if (bounds.Width > 0 && bounds.Height > 0)
                    {
                        using var canvas = new SKCanvas(bitmap);
                        var scale = Math.Min(bitmap.Width / bounds.Width, bitmap.Height / bounds.Height);
                        canvas.Translate((bitmap.Width - (bounds.Width * scale)) / 2, (bitmap.Height - (bounds.Height * scale)) / 2);
                        canvas.Scale(scale);
                        canvas.Translate(-bounds.Left, -bounds.Top);
                        using var paint = new SKPaint();
                        if (tint.IsValid())
                        {
                            paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.ToSKColor(), SKBlendMode.SrcIn);
                        }

                        canvas.DrawPicture(picture, paint);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Cannot draw vector image");
                }
            }

            return new BitmapImage(bitmap);
        }

        internal static SKBitmap Decode(Byte[] imageBytes) => imageBytes == null || imageBytes.Length == 0 ? null : SKBitmap.Decode(imageBytes);

        internal static Byte[] Encode(SKBitmap bitmap, BitmapImageFormat imageFormat)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(imageFormat == BitmapImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
            return data.ToArray();
        }
    }
}
