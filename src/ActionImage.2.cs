namespace Zalbevan
{
    /// <summary>
    /// Represents an action image with its associated image type.
    /// </summary>
    public class ActionImage
    {
        /// <summary>
        /// Gets the image type of this action image.
        /// </summary>
        public ActionImageType ImageType => this._imageType;

        /// <summary>
        /// The encoded bytes exactly as the builder produced them. ToArray returns this same array,
        /// so any caller that modifies it also changes this image.
        /// </summary>
        private readonly byte[] _imageBytes;
        private readonly ActionImageType _imageType;

        /// <summary>
        /// Both values are stored as given, with no null or length check.
        /// </summary>
        public ActionImage(byte[] imageBytes, ActionImageType imageType)
        {
            this._imageBytes = imageBytes;
            this._imageType = imageType;
        }

        /// <summary>
        /// Returns a value associated with the receiver.
        /// </summary>
        public byte[] ToArray() => this._imageBytes;

        /// <summary>
        /// Converts the value of the current <see cref="ActionImage"/> object (expressed as raw bytes) 
        /// to its equivalent <see cref="BitmapImage"/> object.
        /// </summary>
        /// <returns>A <see cref="BitmapImage"/> object that represents the current <see cref="ActionImage"/> object.</returns>
        public BitmapImage ToImage() => this._imageBytes.ToImage();
    }
}
