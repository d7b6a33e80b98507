namespace Zalbevan
{
    /// <summary>The encodings an image is written in.</summary>
    public enum BitmapImageFormat
    {
        Png,
        Jpeg,
    }
}
