/*
 * Base class for icon layers. It holds visibility, the item type and the design-grid area. JSON is
 * read polymorphically: the ItemType value picks the text or image subclass.
 */
namespace Zalbevan.Service;

using JsonSubTypes;
using Newtonsoft.Json;

[JsonConverter(typeof(JsonSubtypes), "ItemType")]
[JsonSubtypes.KnownSubType(typeof(ActionIconTextItem), "Text")]
[JsonSubtypes.KnownSubType(typeof(ActionIconImageItem), "Image")]
public abstract class ActionIconItem
{
    private bool isVisible;
    private ActionIconItemType itemType;
    private ActionIconArea areaValue;

    public bool IsVisible
    {
        get => this.isVisible;
        set => this.isVisible = value;
    }

    public ActionIconItemType ItemType
    {
        get => this.itemType;
        set => this.itemType = value;
    }

    public ActionIconArea Area
    {
        get => this.areaValue;
        set => this.areaValue = value;
    }

    /// <summary>
    /// New items start visible with their own area, because ActionIconBuilder reads item.Area for
    /// every visible item.
    /// </summary>
    protected ActionIconItem()
    {
        this.isVisible = true;
        this.areaValue = new ActionIconArea();
    }
}
