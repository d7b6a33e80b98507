/*
 * Holds one text layer of an icon: the text, its colour, its font and a font size that
 * ActionIconBuilder turns into a scaling multiplier.
 */
namespace Zalbevan.Service;

using Newtonsoft.Json;

public class ActionIconTextItem : ActionIconItem
{
    private string text;
    private string originalText;
    private BitmapColor textColor = ActionIcon.DefaultForegroundColor;
    /// <summary>
    /// Starts at 13, not DefaultFontSize; the builder turns 13 into a multiplier of 9.75.
    /// </summary>
    private int fontSize = 13;
    private string fontName = PluginResources.FontConsolas;

    public const int DefaultFontSize = 5;

    public string Text
    {
        get => this.text;
        set => this.text = value;
    }

    public string OriginalText
    {
        get => this.originalText;
        set => this.originalText = value;
    }

    /// <summary>
    /// Serialised through BitmapColorConverter. A colour with zero alpha but non-zero RGB is drawn
    /// semi-transparent.
    /// </summary>
    [JsonConverter(typeof(BitmapColorConverter))]
    public BitmapColor TextColor
    {
        get => this.textColor;
        set => this.textColor = value;
    }

    public int FontSize
    {
        get => this.fontSize;
        set => this.fontSize = value;
    }

    public string FontName
    {
        get => this.fontName;
        set => this.fontName = value;
    }

    public ActionIconTextItem()
    {
        // Setting ItemType here makes the serialised discriminator "Text", which JsonSubtypes uses
        // to pick this class on reading.
        this.ItemType = ActionIconItemType.Text;
    }

    public ActionIconTextItem(string text)
    {
        // Sets ItemType too, since this constructor does not chain to the parameterless one.
        this.ItemType = ActionIconItemType.Text;
        this.text = text;
    }
}
