/*
 * Pairs raw image bytes with their type tag; the array passed in is stored and handed back by
 * reference, not copied.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalbevan
{
    public class ActionImage
    {
        private readonly Byte[]           _imageBytes;
        private readonly ActionImageType  _imageType;

        public ActionImageType ImageType => this._imageType;

        public ActionImage(Byte[] imageBytes, ActionImageType imageType)
        {
            this._imageBytes = imageBytes;
            this._imageType = imageType;
        }
        public Byte[] ToArray() => this._imageBytes;

        /// <summary>
        /// Converts the stored bytes afresh on each call rather than caching a result.
        /// </summary>
        public BitmapImage ToImage() => this._imageBytes.ToImage();
    }
}
