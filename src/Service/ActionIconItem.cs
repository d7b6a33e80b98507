/*
 * Abstract base for icon pieces. It holds the visibility, the item kind and the placement area,
 * given in ActionIconArea's 57-unit design space.
 */
namespace Zalbevan.Service
{
    using System;
    using JsonSubTypes;
    using Newtonsoft.Json;

    /// <summary>
    /// JsonSubtypes reads the ItemType property to pick the concrete class when deserializing:
    /// "Text" yields ActionIconTextItem and "Image" yields ActionIconImageItem.
    /// </summary>
    [JsonConverter(typeof(JsonSubtypes), "ItemType")]
    [JsonSubtypes.KnownSubType(typeof(ActionIconTextItem), "Text")]
    [JsonSubtypes.KnownSubType(typeof(ActionIconImageItem), "Image")]
    public abstract class ActionIconItem
    {
        private Boolean isVisible;
        private ActionIconItemType itemType;

        private ActionIconArea area;

        protected ActionIconItem()
        {
            this.isVisible = true;
            this.area = new ActionIconArea();
        }

        public Boolean IsVisible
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
            get => this.area;
            set => this.area = value;
        }
    }
}
