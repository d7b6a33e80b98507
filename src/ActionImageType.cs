/*
 * Tells which kind of content an action image result carries; the values are exclusive, and Bitmap
 * is only another name for Image.
 */
namespace Zalbevan
{
    public enum ActionImageType
    {
        // Empty image (blank)
        Empty = 0,
        // Custom image data
        Image = 1,
        // Text to be displayed in the top label (also Image: if both, it's guaranteed that Image is not null)
        Text = 2,
        // (Only returned when Source == Service) Unknown image that the app is currently unable to show.
        Unknown = 3,
        // The name ActionImageBuilder reports a drawn bitmap by
        Bitmap = Image,
    }
}
