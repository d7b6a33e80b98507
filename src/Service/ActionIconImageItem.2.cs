/*
 * Holds one image layer of an icon: raw image bytes, a file name, a tint colour and a rotation,
 * all read by ActionIconBuilder when drawing.
 */
namespace Zalbevan.Service;

using Newtonsoft.Json;

public class ActionIconImageItem : ActionIconItem
{
    private byte[] image;
    private string imageFileName;
    private BitmapColor imageColor = ActionIcon.DefaultForegroundColor;
    private BitmapRotation imageRotation;

    public byte[] Image
    {
        get => this.image;
        set => this.image = value;
    }

    public string ImageFileName
    {
        get => this.imageFileName;
        set => this.imageFileName = value;
    }

    /// <summary>
    /// Serialised through BitmapColorConverter.
    /// </summary>
    [JsonConverter(typeof(BitmapColorConverter))]
    public BitmapColor ImageColor
    {
        get => this.imageColor;
        // ActionIconBuilder uses this only for vector images, where a transparent value hides the
        // image.
        set => this.imageColor = value;
    }

    public BitmapRotation ImageRotation
    {
        get => this.imageRotation;
        set => this.imageRotation = value;
    }

    public ActionIconImageItem()
    {
        // Setting ItemType makes the serialised discriminator "Image".
        this.ItemType = ActionIconItemType.Image;
    }
}
