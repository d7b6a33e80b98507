/*
 * Describes an image piece of an icon: the raw image bytes, an optional file name, a tint color
 * serialized through BitmapColorConverter, and a rotation that the renderer passes to DrawImage.
 */
namespace Zalbevan.Service
{
    using System;
    using Newtonsoft.Json;

    public class ActionIconImageItem : ActionIconItem
    {

        private BitmapColor imageColor = ActionIcon.DefaultForegroundColor;
        private BitmapRotation imageRotation;
        private Byte[] image;

        private String imageFileName;

        /// <summary>
        /// Setting ItemType here makes the serialized discriminator read "Image", which
        /// JsonSubtypes uses to recreate this class.
        /// </summary>
        public ActionIconImageItem() => this.ItemType = ActionIconItemType.Image;

        public Byte[] Image
        {
            get => this.image;
            set => this.image = value;
        }

        public String ImageFileName
        {
            get => this.imageFileName;
            set => this.imageFileName = value;
        }

        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor ImageColor
        {
            get => this.imageColor;
            set => this.imageColor = value;
        }

        public BitmapRotation ImageRotation
        {
            get => this.imageRotation;
            set => this.imageRotation = value;
        }
    }
}
