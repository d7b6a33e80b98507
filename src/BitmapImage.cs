/*
 * A decoded raster image (PNG, JPEG and the other formats SkiaSharp reads).
 */
namespace Zalbevan
{
    using System;

    using SkiaSharp;

    public class BitmapImage : IDisposable
    {
        private readonly SKBitmap _bitmap;

        private BitmapImage(SKBitmap bitmap)
        {
            this._bitmap = bitmap;
        }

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

        public void Dispose()
        {
            this._bitmap.Dispose();
        }
    }
}
