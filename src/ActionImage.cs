using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalbevan
{
    public class ActionImage
    {
        private readonly Byte[]           Imagebytes;
        private readonly ActionImageType  ImageTypeValue;

        public ActionImageType ImageType => this.ImageTypeValue;

        /// <summary>
        /// Keeps the caller's array itself, not a copy, so later changes show through ToArray and
        /// ToImage.
        /// </summary>
        public ActionImage(Byte[] imageBytes, ActionImageType imageType)
        {
            this.Imagebytes = imageBytes;
            this.ImageTypeValue = imageType;
        }
        public Byte[] ToArray() => this.Imagebytes;

        public BitmapImage ToImage() => this.Imagebytes.ToImage();
    }
}
