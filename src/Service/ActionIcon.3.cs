/*
 * Models an icon as a background color plus an ordered list of text and image items, each placed
 * by its own ActionIconArea, and reads or writes it as JSON through JsonHelpers. The Create
 * factories build preset layouts. The text and image helpers then change single values such as
 * text or image bytes only on the first item of that kind, and colors, visibility, areas and
 * removal on every item of that kind. Because lookups take the first match, item order in Items
 * decides which item SetText, SetImage and CreateModifiedCopy act on. Normalize repairs a loaded
 * list, and CreateModifiedCopy merges chosen features of a template into a copy.
 */
#nullable enable
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;

    //////////////////////////////////////////////////////////////////////////////// ActionIcon /////

    public class ActionIcon
    {
        #region Constants + Readonly

        /// <summary>
        /// Extension string, stored without a leading dot.
        /// </summary>
        public const String FileExtenstion = "ict";

        #endregion

        #region Private Fields

        /// <summary>
        /// Starts as DefaultBackgroundColor; static readonly fields are set before any instance
        /// exists, so declaring them further down is fine.
        /// </summary>
        private BitmapColor _backgroundColor = DefaultBackgroundColor;
        /// <summary>
        /// Ordered item list; the earliest item of a kind wins every first-of-kind lookup below.
        /// </summary>
        private List<ActionIconItem> _items = new List<ActionIconItem>();

        #endregion

        #region Public Properties

        public static readonly BitmapColor DefaultForegroundColor = BitmapColor.White;
        public static readonly BitmapColor DefaultBackgroundColor = BitmapColor.Transparent;

        /// <summary>
        /// Serialized through BitmapColorConverter instead of Newtonsoft's default object handling.
        /// </summary>
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor BackgroundColor
        {
            get => this._backgroundColor;
            set => this._backgroundColor = value;
        }

        public List<ActionIconItem> Items
        {
            get => this._items;
            set => this._items = value;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The out value is nullable, so callers check the returned Boolean before using the icon.
        /// </summary>
        public Boolean WriteToFile(String filePath) => JsonHelpers.SerializeAnyObjectToFile(this, filePath);
        public static Boolean TryReadFromFile(String filePath, out ActionIcon? actionIcon) => JsonHelpers.TryDeserializeAnyObjectFromFile(filePath, out actionIcon);
        public static Boolean TryParse(String jsonString, out ActionIcon? actionIcon) => JsonHelpers.TryDeserializeAnyObject(jsonString, out actionIcon);

        #endregion

        #region Constructors + Factories + Destructor

        /// <summary>
        /// Builds a TextOnly preset, so there is exactly one text item; a null text replaces the
        /// default caption with null.
        /// </summary>
        public static ActionIcon Create(String? text, BitmapColor textColor, BitmapColor backgroundColor)
        {
            var result = Create(ActionIconType.TextOnly);
            result.BackgroundColor = backgroundColor;
            result.SetText(text);
            result.SetTextColor(textColor);
            return result;
        }

        /// <summary>
        /// Adds items in a fixed order per type; that order matters because text and image lookups
        /// return the first item of each kind.
        /// </summary>
        public static ActionIcon Create(ActionIconType actionIconType)
        {
            var actionIcon = new ActionIcon();

            switch (actionIconType)
            {
                case ActionIconType.ImageOnly:
                    _ = AddImageItem(actionIcon);
                    break;

                case ActionIconType.TextOnly:
                    _ = AddTextItem(actionIcon);
                    break;

                // Image area at (69,0) sized 73x73, then one text item at (0,73) sized 57x32.
                case ActionIconType.BottomImage:
                {
                    var image = AddImageItem(actionIcon);
                    image.Area.X = 69;
                    image.Area.Y = 0;
                    image.Area.Width = 73;
                    image.Area.Height = 73;

                    var item = AddTextItem(actionIcon);
                    item.Area.X = 0;
                    item.Area.Y = 73;
                    item.Area.Width = 57;
                    item.Area.Height = 32;
                } break;

                // Three items: the image, a top text item with FontSize 75, then a bottom text
                // item. SetText and the copy logic reach only the top one, since it is the first
                // text item.
                case ActionIconType.CenterImage:
                {
                    var image = AddImageItem(actionIcon);
                    image.Area.X = 19;
                    image.Area.Y = 19;
                    image.Area.Width = 74;
                    image.Area.Height = 74;

                    var topTextItem = AddTextItem(actionIcon);
                    topTextItem.FontSize = 75;
                    topTextItem.Area.X = 0;
                    topTextItem.Area.Y = 0;
                    topTextItem.Area.Width = 57;
                    topTextItem.Area.Height = 32;

                    var item = AddTextItem(actionIcon);
                    item.Area.X = 0;
                    item.Area.Y = 73;
                    item.Area.Width = 57;
                    item.Area.Height = 32;
                } break;

                // Any undefined enum value, such as a cast integer, lands here; no message text is
                // passed.
                default:
                    throw new ArgumentOutOfRangeException(nameof(actionIconType), actionIconType, default);
            }
            return actionIcon;

            // Every preset image item starts with the embedded shape image as its content.
            static ActionIconImageItem AddImageItem(ActionIcon actionIcon)
            {
                var item = new ActionIconImageItem();
                item.Image = EmbeddedResources.ReadBinaryFile("Zalbevan.ProviderBaseAssemblyAddOn.ActionIconImageShape.png");
                actionIcon.Items.Add(item);

                return item;
            }

            // Callers pass no text, so every preset text item starts with the caption "Action
            // Name".
            static ActionIconTextItem AddTextItem(ActionIcon actionIcon, String? text = "Action Name")
            {
                var textItem = new ActionIconTextItem(text);
                actionIcon.Items.Add(textItem);

                return textItem;
            }
        }

        #endregion

        #region Text

        /// <summary>
        /// Reads only the first text item. Returns false both when there is no text item and when
        /// its text is null or empty.
        /// </summary>
        public Boolean TryGetText(out String? text)
        {
            text = TryGetTextItem(out var actionIconTextItem) ? actionIconTextItem.Text : default;
            return !String.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Does nothing when no text item exists; later text items keep their text.
        /// </summary>
        public void SetText(String? text)
        {
            if (this.TryGetTextItem(out var actionIconTextItem) == true)
            {
                actionIconTextItem.Text = text;
            }
        }

        /// <summary>
        /// Same lookup as TryGetText but reads OriginalText, which is stored apart from Text.
        /// </summary>
        public Boolean TryGetOriginalText(out String? originalText)
        {
            originalText = TryGetTextItem(out var actionIconTextItem) ? actionIconTextItem.OriginalText : default;
            return !String.IsNullOrEmpty(originalText);
        }

        public void SetOriginalText(String? originalText)
        {
            if (this.TryGetTextItem(out var actionIconTextItem) == true)
            {
                actionIconTextItem.OriginalText = originalText;
            }
        }

        /// <summary>
        /// Unlike SetText, recolors every text item, including hidden ones.
        /// </summary>
        public void SetTextColor(BitmapColor textColor)
        {
            foreach (var item in _items)
            {
                if (item is ActionIconTextItem textItem)
                {
                    textItem.TextColor = textColor;
                }
            }
        }

        /// <summary>
        /// The is test also matches subclasses of ActionIconTextItem; item is null when the method
        /// returns false.
        /// </summary>
        public Boolean TryGetTextItem(out ActionIconTextItem? item)
        {
            item = _items.FirstOrDefault(a => a is ActionIconTextItem) as ActionIconTextItem;
            return item != default;
        }

        /// <summary>
        /// True only if some visible text item has non-empty text, so a hidden or blank caption
        /// gives false even when TryGetTextItem succeeds.
        /// </summary>
        public Boolean HasText()
        {
            return _items.Any(a =>
            {
                return a.IsVisible == true && a is ActionIconTextItem actionIconTextItem && !String.IsNullOrEmpty(actionIconTextItem.Text);
            });
        }

        public void HideAllTextItems()
        {
            this.HideAllItems<ActionIconTextItem>();
        }

        public void MakeAllTextItemsFullScreen()
        {
            this.MakeAllItemsFullScreen<ActionIconTextItem>();
        }

        public void CenterAllTextItems()
        {
            this.CenterAllItems<ActionIconTextItem>();
        }

        public void RemoveAllTextItems()
        {
            this.RemoveAllItems<ActionIconTextItem>();
        }

        #endregion

        #region Image

        /// <summary>
        /// Converts the bitmap with ToArray and reuses the byte-array overload.
        /// </summary>
        public void SetImage(BitmapImage image)
        {
            this.SetImage(image.ToArray());
        }

        /// <summary>
        /// Assigns the array reference to the first image item only; does nothing without an image
        /// item.
        /// </summary>
        public void SetImage(Byte[] image)
        {
            if (this.TryGetImageItem(out var actionIconImageItem) == true)
            {
                actionIconImageItem.Image = image;
            }
        }

        /// <summary>
        /// Applies to all image items, not just the one SetImage writes.
        /// </summary>
        public void SetImageColor(BitmapColor imageColor)
        {
            foreach (var item in _items)
            {
                if (item is ActionIconImageItem imageItem)
                {
                    imageItem.ImageColor = imageColor;
                }
            }
        }

        public Boolean TryGetImageItem(out ActionIconImageItem? item)
        {
            item = _items.FirstOrDefault(a => a is ActionIconImageItem) as ActionIconImageItem;
            return item != default;
        }

        /// <summary>
        /// Image?.Length is null for a missing image, and null &gt; 0 is false, so both a null and
        /// a zero-length image count as no image.
        /// </summary>
        public Boolean HasImage()
        {
            return _items.Any(a =>
            {
                return a.IsVisible == true && a is ActionIconImageItem actionIconImageItem && actionIconImageItem.Image?.Length > 0;
            });
        }

        public void HideAllImageItems()
        {
            this.HideAllItems<ActionIconImageItem>();
        }

        public void MakeAllImageItemsFullScreen()
        {
            this.MakeAllItemsFullScreen<ActionIconImageItem>();
        }

        public void CenterAllImageItems()
        {
            this.CenterAllItems<ActionIconImageItem>();
        }

        public void RemoveAllImageItems()
        {
            this.RemoveAllItems<ActionIconImageItem>();
        }

        #endregion

        #region Misc

        /// <summary>
        /// Call after loading an icon: it removes null items, keeps at least one item, and trims
        /// image file names.
        /// </summary>
        public void Normalize()
        {
            // Null entries are dropped first so the count check and type tests below see only real
            // items.
            _ = _items.RemoveAll(a => a == default);

            // An empty list gets a text item from the parameterless constructor, so text lookups
            // afterwards find an item.
            if (_items.Count == 0)
            {
                _items.Add(new ActionIconTextItem());
            }

            foreach (var item in _items)
            {
                if (item is ActionIconImageItem imageItem)
                {
                    // Keeps only the file-name part, e.g. "icons/shape.png" becomes "shape.png".
                    imageItem.ImageFileName = Path.GetFileName(imageItem.ImageFileName);
                }
            }
        }

        /// <summary>
        /// OfType filters by runtime type, so a subclass item is affected too.
        /// </summary>
        private void HideAllItems<T>()
            where T : ActionIconItem
        {
            foreach (var item in _items.OfType<T>())
            {
                item.IsVisible = false;
            }
        }

        private void MakeAllItemsFullScreen<T>()
            where T : ActionIconItem
        {
            foreach (var item in _items.OfType<T>())
            {
                item.Area.MakeFullScreen();
            }
        }

        private void CenterAllItems<T>()
            where T : ActionIconItem
        {
            foreach (var item in _items.OfType<T>())
            {
                item.Area.Center();
            }
        }

        private void RemoveAllItems<T>()
            where T : ActionIconItem
        {
            // ToArray takes a snapshot first; removing from the List while enumerating it directly
            // would throw InvalidOperationException.
            foreach (var item in _items.OfType<T>().ToArray())
            {
                _ = _items.Remove(item);
            }
        }

        /// <summary>
        /// Starts from a copy of this icon and overwrites only the features flagged in features
        /// with values from templateActionIcon; this icon and the template are left unchanged.
        /// </summary>
        public ActionIcon CreateModifiedCopy(ActionIcon templateActionIcon, ActionIconModifiableFeatures features)
        {
            var newActionIcon = this.CreateDeepCopy(true);

            // With None the copy is returned untouched.
            if (features != ActionIconModifiableFeatures.None)
            {
                // Layout runs first so that a text or image item it adds is also reached by the
                // text and image field steps.
                TryCopyLayoutFields();
                TryCopyBackgroundColorField();

                TryCopyTextFields();

                TryCopyImageFields();
            }

            return newActionIcon;

            // Aligns the set of item kinds with the template: for each kind the template has, the
            // copy's first item takes the template area, or a new item is added; for each kind the
            // template lacks, all such items are removed from the copy.
            void TryCopyLayoutFields()
            {
                if (features.HasFlag(ActionIconModifiableFeatures.Layout) == false)
                {
                    return;
                }

                if (templateActionIcon.TryGetTextItem(out var templateActionIconTextItem) == true)
                {
                    if (newActionIcon.TryGetTextItem(out var newActionIconTextItem) == true)
                    {
                        newActionIconTextItem.Area = templateActionIconTextItem.Area.CreateDeepCopy(true);
                    }
                    else
                    {
                        // The added item comes from the template's text item with Text reset to
                        // default, so it brings the layout without the template's caption.
                        newActionIconTextItem = templateActionIconTextItem.CreateDeepCopy(true);
                        newActionIconTextItem.Text = default;
                        newActionIcon.Items.Add(newActionIconTextItem);
                    }
                }
                else
                {
                    newActionIcon.RemoveAllTextItems();
                }

                if (templateActionIcon.TryGetImageItem(out var templateActionIconImageItem) == true)
                {
                    if (newActionIcon.TryGetImageItem(out var newActionIconImageItem) == true)
                    {
                        newActionIconImageItem.Area = templateActionIconImageItem.Area.CreateDeepCopy(true);
                    }
                    else
                    {
                        // Same as the text case: the template's image item is added with its Image
                        // bytes reset to default.
                        newActionIconImageItem = templateActionIconImageItem.CreateDeepCopy(true);
                        newActionIconImageItem.Image = default;
                        newActionIcon.Items.Add(newActionIconImageItem);
                    }
                }
                else
                {
                    newActionIcon.RemoveAllImageItems();
                }
            }

            // Compares only the first text item of each icon; each set flag copies one property,
            // and nothing happens if either icon has no text item.
            void TryCopyTextFields()
            {
                if (templateActionIcon.TryGetTextItem(out var templateActionIconTextItem) == true)
                {
                    if (newActionIcon.TryGetTextItem(out var newActionIconTextItem) == true)
                    {
                        if (features.HasFlag(ActionIconModifiableFeatures.TextVisibility) == true)
                        {
                            newActionIconTextItem.IsVisible = templateActionIconTextItem.IsVisible;
                        }

                        if (features.HasFlag(ActionIconModifiableFeatures.TextColor) == true)
                        {
                            newActionIconTextItem.TextColor = templateActionIconTextItem.TextColor;
                        }

                        if (features.HasFlag(ActionIconModifiableFeatures.TextFontName) == true)
                        {
                            newActionIconTextItem.FontName = templateActionIconTextItem.FontName;
                        }

                        if (features.HasFlag(ActionIconModifiableFeatures.TextFontSize) == true)
                        {
                            newActionIconTextItem.FontSize = templateActionIconTextItem.FontSize;
                        }
                    }
                }
            }

            // Mirrors the text step for the first image item, copying visibility, color and
            // rotation per flag.
            void TryCopyImageFields()
            {
                if (templateActionIcon.TryGetImageItem(out var templateActionIconImageItem))
                {
                    if (newActionIcon.TryGetImageItem(out var newActionIconImageItem) == true)
                    {
                        if (features.HasFlag(ActionIconModifiableFeatures.ImageVisibility) == true)
                        {
                            newActionIconImageItem.IsVisible = templateActionIconImageItem.IsVisible;
                        }

                        if (features.HasFlag(ActionIconModifiableFeatures.ImageColor) == true)
                        {
                            newActionIconImageItem.ImageColor = templateActionIconImageItem.ImageColor;
                        }

                        if (features.HasFlag(ActionIconModifiableFeatures.ImageRotation) == true)
                        {
                            newActionIconImageItem.ImageRotation = templateActionIconImageItem.ImageRotation;
                        }
                    }
                }
            }

            void TryCopyBackgroundColorField()
            {
                if (features.HasFlag(ActionIconModifiableFeatures.BackgroundColor) == true)
                {
                    newActionIcon.BackgroundColor = templateActionIcon.BackgroundColor;
                }
            }
        }

        #endregion
    }

    #region ActionIconArea

    /// <summary>
    /// Item rectangle in integer units; a new area covers the full 57-by-57 region that
    /// MakeFullScreen and IsFullScreen use.
    /// </summary>
    public class ActionIconArea
    {
        #region Private Fields

        private Int32 _x = 0;
        private Int32 _y = 0;
        private Int32 _width = 57;
        private Int32 _height = 57;

        #endregion

        #region Public Properties

        public Int32 X
        {
            get => this._x;
            set => this._x = value;
        }

        public Int32 Y
        {
            get => this._y;
            set => this._y = value;
        }

        public Int32 Width
        {
            get => this._width;
            set => this._width = value;
        }

        public Int32 Height
        {
            get => this._height;
            set => this._height = value;
        }

        #endregion

        #region Methods

        public void Set(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
        /// <summary>
        /// Exact match only, e.g. (0,0,57,56) is not full screen.
        /// </summary>
        public Boolean IsFullScreen() => this.X == 0 && this.Y == 0 && this.Width == 57 && this.Height == 57;
        public void MakeFullScreen() => this.Set(0, 0, 57, 57);

        /// <summary>
        /// Centers inside the 57-by-57 region with integer division and keeps the size, e.g. Width
        /// 32 gives X = 25 / 2 = 12, and Width 73 gives X = -16 / 2 = -8.
        /// </summary>
        public void Center()
        {
            this.X = (57 - this.Width) / 2;
            this.Y = (57 - this.Height) / 2;
        }

        #endregion
    }

    #endregion
}
