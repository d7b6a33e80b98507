/*
 * A decoded raster image (PNG, JPEG and the other formats SkiaSharp reads) that can be resized in
 * place and encoded.
 */
namespace Zalbevan
{
    using System;

    using SkiaSharp;

    public class BitmapImage : IDisposable
    {
        internal BitmapImage(SKBitmap bitmap)
        {
            this.Bitmap = bitmap;
        }

        internal SKBitmap Bitmap { get; private set; }

        public Int32 Width => this.Bitmap.Width;

        public Int32 Height => this.Bitmap.Height;

        /// <summary>Decodes an image given as base64 text; false when the text is not base64 or not an image.</summary>
        public static Boolean TryCreateFromBase64String(String base64String, out BitmapImage bitmapImage)
        {
            bitmapImage = null;
            try
            {
                var bitmap = SKBitmap.Decode(Convert.FromBase64String(base64String));
                if (bitmap == null)
                {
                    return false;
                }

                bitmapImage = new BitmapImage(bitmap);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Cannot decode a base64 image");
                return false;
            }
        }

        /// <summary>
        /// Scales the image to fit the size's square, keeping its aspect ratio, so one side may end
        /// up shorter than the size.
        /// </summary>
        public void Resize(PluginImageSize imageSize)
        {
            var scale = Math.Min((Double)imageSize.GetWidth() / this.Width, (Double)imageSize.GetHeight() / this.Height);
            var width = Math.Max(1, (Int32)Math.Round(this.Width * scale));
            var height = Math.Max(1, (Int32)Math.Round(this.Height * scale));
            if (width == this.Width && height == this.Height)
            {
                return;
            }

            var resized = this.Bitmap.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul), BitmapImageExtensions.Sampling);
            this.Bitmap.Dispose();
            this.Bitmap = resized;
        }

        public Byte[] ToArray() => this.ToArray(BitmapImageFormat.Png);

        public Byte[] ToArray(BitmapImageFormat imageFormat) => BitmapImageExtensions.Encode(this.Bitmap, imageFormat);

        public void Dispose()
        {
            this.Bitmap.Dispose();
        }
    }
}
