/*
 * Models an icon as a background color plus an ordered list of text and image items, and saves and
 * loads it as JSON through JsonHelpers. The factory methods build preset layouts by appending
 * items in a fixed order. That order matters because the single-item accessors and setters act
 * only on the first item of each kind in Items. The bulk helpers hide, resize, center or remove
 * every item of one kind. CreateModifiedCopy deep-copies an icon and takes selected layout, color,
 * font and image settings from a template, one flag at a time.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;

    public class ActionIcon
    {
        public const string FileExtenstion = "ict";

        public static readonly BitmapColor DefaultForegroundColor = BitmapColor.White;

        public static readonly BitmapColor DefaultBackgroundColor = BitmapColor.Transparent;

        /// <summary>
        /// The color is written and read through BitmapColorConverter, as the attribute directs.
        /// </summary>
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor BackgroundColor { get; set; } = DefaultBackgroundColor;

        /// <summary>
        /// The color setters, HasText and HasImage look at every entry, while TryGetTextItem,
        /// TryGetImageItem and the setters built on them use only the first match.
        /// </summary>
        public List<ActionIconItem> Items { get; set; } = new List<ActionIconItem>();

        public bool WriteToFile(String filePath)
        {
            return JsonHelpers.SerializeAnyObjectToFile(this, filePath);
        }

        public static bool TryReadFromFile(String filePath, out ActionIcon actionIcon)
        {
            return JsonHelpers.TryDeserializeAnyObjectFromFile(filePath, out actionIcon);
        }

        public static bool TryParse(String jsonString, out ActionIcon actionIcon)
        {
            return JsonHelpers.TryDeserializeAnyObject(jsonString, out actionIcon);
        }

        /// <summary>
        /// Starts from the TextOnly preset, which holds one placeholder text item, and then
        /// overwrites that text. SetTextColor walks every text item, so it reaches the placeholder
        /// item as well.
        /// </summary>
        public static ActionIcon Create(String text, BitmapColor textColor, BitmapColor backgroundColor)
        {
            var actionIcon = ActionIcon.Create(ActionIconType.TextOnly);
            actionIcon.BackgroundColor = backgroundColor;
            actionIcon.SetText(text);
            actionIcon.SetTextColor(textColor);
            return actionIcon;
        }

        public static ActionIcon Create(ActionIconType actionIconType)
        {
            var actionIcon = new ActionIcon();

            // The local helpers capture actionIcon and append each item as they create it, so the
            // order of the calls below decides which item the first-match accessors return.
            ActionIconImageItem CreateDefaultImageItem()
            {
                var imageItem = new ActionIconImageItem();
                // Every image item created here starts from the same embedded picture until a
                // caller replaces it through SetImage.
                imageItem.Image = EmbeddedResources.ReadBinaryFile(@"Icons/Action.png");
                actionIcon.Items.Add(imageItem);
                return imageItem;
            }

            ActionIconTextItem CreateDefaultTextItem(string text = "Action Name")
            {
                var textItem = new ActionIconTextItem(text);
                actionIcon.Items.Add(textItem);
                return textItem;
            }

            switch (actionIconType)
            {
                case ActionIconType.TextOnly:
                    {
                        CreateDefaultTextItem();
                        break;
                    }

                case ActionIconType.ImageOnly:
                    {
                        CreateDefaultImageItem();
                        break;
                    }

                // The image fills an 82 by 82 block at the origin, and the text item starts at Y =
                // 82, where that block ends.
                case ActionIconType.ImageOverTextHorizontal:
                    {
                        var imageItem = CreateDefaultImageItem();
                        imageItem.Area.X = 0;
                        imageItem.Area.Y = 0;
                        imageItem.Area.Width = 82;
                        imageItem.Area.Height = 82;

                        var textItem = CreateDefaultTextItem();
                        textItem.Area.X = 0;
                        textItem.Area.Y = 82;
                        textItem.Area.Width = 29;
                        textItem.Area.Height = 45;
                        break;
                    }

                // The top text item is appended before the bottom one, so SetText and TryGetText
                // reach the top item. Only the top item has its FontSize set here.
                case ActionIconType.ImageAndTextSharingSpace:
                    {
                        var imageItem = CreateDefaultImageItem();
                        imageItem.Area.X = 20;
                        imageItem.Area.Y = 20;
                        imageItem.Area.Width = 83;
                        imageItem.Area.Height = 83;

                        var topTextItem = CreateDefaultTextItem(StringTable.GetString(12261));
                        topTextItem.FontSize = 10;
                        topTextItem.Area.X = 0;
                        topTextItem.Area.Y = 0;
                        topTextItem.Area.Width = 29;
                        topTextItem.Area.Height = 45;

                        var bottomTextItem = CreateDefaultTextItem(StringTable.GetString(12267));
                        bottomTextItem.Area.X = 0;
                        bottomTextItem.Area.Y = 82;
                        bottomTextItem.Area.Width = 29;
                        bottomTextItem.Area.Height = 45;
                        break;
                    }

                default:
                    {
                        // Any value without a case here, including an integer cast to the enum
                        // that matches no member, throws instead of returning an empty icon.
                        throw new ArgumentOutOfRangeException(nameof(actionIconType), actionIconType, null);
                    }
            }

            return actionIcon;
        }

        public static ActionIcon Create(ActionIcon pluginDefaultTemplate, Boolean hasImage, Boolean hasText)
        {
            // Image presence is checked first, so hasImage false yields TextOnly even when hasText
            // is also false. The template is consulted only when both flags are true.
            if (!hasImage)
            {
                return ActionIcon.Create(ActionIconType.TextOnly);
            }
            
            if (!hasText)
            {
                return ActionIcon.Create(ActionIconType.ImageOnly);
            }

            // A null template falls back to the image-over-text preset. A non-null template is
            // returned as the same reference, so later changes to the result also change the
            // template.
            return pluginDefaultTemplate ?? ActionIcon.Create(ActionIconType.ImageOverTextHorizontal);
        }

        #region Text

        public Boolean TryGetText(out String text)
        {
            // Looks only at the first text item, visible or not. An item whose text is empty
            // yields text "" together with a false return.
            text = TryGetTextItem(out var item) ? item.Text : null;
            return !String.IsNullOrEmpty(text);
        }

        public void SetText(String text)
        {
            // When there is no text item, the call does nothing; it never adds one.
            if (TryGetTextItem(out var textItem))
            {
                textItem.Text = text;
            }
        }
        
        /// <summary>
        /// Follows the same first-item and empty-string rule as TryGetText, applied to
        /// OriginalText.
        /// </summary>
        public Boolean TryGetOriginalText(out String originalText)
        {
            originalText = TryGetTextItem(out var item) ? item.OriginalText : null;
            return !String.IsNullOrEmpty(originalText);
        }

        public void SetOriginalText(String originalText)
        {
            if (TryGetTextItem(out var textItem))
            {
                textItem.OriginalText = originalText;
            }
        }

        /// <summary>
        /// Unlike SetText, this reaches every text item, not just the first.
        /// </summary>
        public void SetTextColor(BitmapColor textColor)
        {
            foreach (var item in Items)
            {
                if (item is ActionIconTextItem textItem)
                {
                    textItem.TextColor = textColor;
                }
            }
        }

        public Boolean TryGetTextItem(out ActionIconTextItem item)
        {
            // The type test skips image items and null entries, because null is not an
            // ActionIconTextItem.
            item = Items.FirstOrDefault(a => a is ActionIconTextItem) as ActionIconTextItem;
            return item != null;
        }

        public Boolean HasText()
        {
            // Unlike TryGetText, this counts any text item in the list, but hidden items and items
            // with empty text do not qualify.
            return Items.Any(a => a.IsVisible && a is ActionIconTextItem t && !String.IsNullOrEmpty(t.Text));
        }

        public void HideAllTextItems()
        {
            HideAllItems<ActionIconTextItem>();
        }

        public void MakeAllTextItemsFullScreen()
        {
            MakeAllItemsFullScreen<ActionIconTextItem>();
        }

        public void CenterAllTextItems()
        {
            CenterAllItems<ActionIconTextItem>();
        }

        public void RemoveAllTextItems()
        {
            RemoveAllItems<ActionIconTextItem>();
        }

        #endregion

        #region Image

        public void SetImage(BitmapImage image)
        {
            // Converts the image to bytes and defers to the byte overload, so the same first-item,
            // no-op-when-missing rule applies.
            SetImage(image.ToArray());
        }

        public void SetImage(Byte[] image)
        {
            if (TryGetImageItem(out var imageItem))
            {
                imageItem.Image = image;
            }
        }

        public void SetImageColor(BitmapColor imageColor)
        {
            foreach (var item in Items)
            {
                if (item is ActionIconImageItem imageItem)
                {
                    imageItem.ImageColor = imageColor;
                }
            }
        }

        public Boolean TryGetImageItem(out ActionIconImageItem item)
        {
            item = Items.FirstOrDefault(a => a is ActionIconImageItem) as ActionIconImageItem;
            return item != null;
        }

        public Boolean HasImage()
        {
            // An image item counts only if it is visible and holds at least one byte; a null or
            // empty array is treated as no image.
            return Items.Any(
                a =>
                  a.IsVisible &&
                  a is ActionIconImageItem i &&
                  i.Image != null &&
                  i.Image.Length > 0);
        }

        public void HideAllImageItems()
        {
            HideAllItems<ActionIconImageItem>();
        }

        public void MakeAllImageItemsFullScreen()
        {
            MakeAllItemsFullScreen<ActionIconImageItem>();
        }

        public void CenterAllImageItems()
        {
            CenterAllItems<ActionIconImageItem>();
        }

        public void RemoveAllImageItems()
        {
            RemoveAllItems<ActionIconImageItem>();
        }
        
        #endregion

        #region Other

        /// <summary>
        /// Removes null entries and guarantees at least one item by adding a blank text item. It
        /// also strips any directory part from image file names, so "Icons/a.png" becomes "a.png".
        /// </summary>
        public void Normalize()
        {
            Items.RemoveAll(a => a == null);
            if (Items.Count == 0)
            {
                Items.Add(new ActionIconTextItem());
            }

            foreach (var item in Items)
            {
                if (item is ActionIconImageItem imageItem)
                {
                    imageItem.ImageFileName = System.IO.Path.GetFileName(imageItem.ImageFileName);
                }
            }
        }

        /// <summary>
        /// These generic helpers filter with OfType, which also skips null entries.
        /// </summary>
        private void HideAllItems<T>()   where T : ActionIconItem
        {
            foreach (var item in Items.OfType<T>())
            {
                item.IsVisible = false;
            }
        }

        private void MakeAllItemsFullScreen<T>()  where T : ActionIconItem
        {
            foreach (var item in Items.OfType<T>())
            {
                item.Area.MakeFullScreen();
            }
        }

        private void CenterAllItems<T>()  where T : ActionIconItem
        {
            foreach (var item in Items.OfType<T>())
            {
                item.Area.Center();
            }
        }

        private void RemoveAllItems<T>() where T : ActionIconItem
        {
            // The matches are copied into an array first, because removing from Items while OfType
            // is still enumerating it would throw InvalidOperationException.
            var items = Items.OfType<T>().ToArray();
            for (var i = 0; i < items.Length; i++)
            {
                var textItem = items[i];
                Items.Remove(textItem);
            }
        }

        public ActionIcon CreateModifiedCopy(ActionIcon templateActionIcon, ActionIconModifiableFeatures features)
        {
            // Every path returns this copy. With None, the copy is returned without any template
            // settings applied.
            var modifiedActionIcon = this.CreateDeepCopy(true);

            if (features == ActionIconModifiableFeatures.None)
            {
                return modifiedActionIcon;
            }

            // Layout of text and image items
            if (features.HasFlag(ActionIconModifiableFeatures.Text))
            {
                // The Text flag governs layout for both kinds. For each kind, the first item's
                // Area is copied from the template's first item of that kind. A missing item is
                // created from the template with its content blanked, and if the template has no
                // item of that kind, all such items are removed.
                if (templateActionIcon.TryGetTextItem(out var templateTextItem))
                {
                    if (modifiedActionIcon.TryGetTextItem(out var modifiedTextItem))
                    {
                        modifiedTextItem.Area = templateTextItem.Area.CreateDeepCopy(true);
                    }
                    else
                    {
                        modifiedTextItem = templateTextItem.CreateDeepCopy(true);
                        // Blanked so that the template's own label is not carried over; the new
                        // item is appended to the end of Items.
                        modifiedTextItem.Text = "";
                        modifiedActionIcon.Items.Add(modifiedTextItem);
                    }
                }
                else
                {
                    modifiedActionIcon.RemoveAllTextItems();
                }

                if (templateActionIcon.TryGetImageItem(out var templateImageItem))
                {
                    if (modifiedActionIcon.TryGetImageItem(out var modifiedImageItem))
                    {
                        modifiedImageItem.Area = templateImageItem.Area.CreateDeepCopy(true);
                    }
                    else
                    {
                        modifiedImageItem = templateImageItem.CreateDeepCopy(true);
                        modifiedImageItem.Image = null;
                        modifiedActionIcon.Items.Add(modifiedImageItem);
                    }
                }
                else
                {
                    modifiedActionIcon.RemoveAllImageItems();
                }
            }

            // Features that affect the entire icon
            
            if (features.HasFlag(ActionIconModifiableFeatures.BackgroundColor))
            {
                modifiedActionIcon.BackgroundColor = templateActionIcon.BackgroundColor;
            }

            // Text
            if (templateActionIcon.TryGetTextItem(out var sourceTextItem) && modifiedActionIcon.TryGetTextItem(out var targetTextItem))
            {
                if (features.HasFlag(ActionIconModifiableFeatures.TextVisibility))
                {
                    targetTextItem.IsVisible = sourceTextItem.IsVisible;
                }

                if (features.HasFlag(ActionIconModifiableFeatures.TextColor))
                {
                    targetTextItem.TextColor = sourceTextItem.TextColor;
                }

                if (features.HasFlag(ActionIconModifiableFeatures.TextFont))
                {
                    targetTextItem.FontName = sourceTextItem.FontName;
                }

                if (features.HasFlag(ActionIconModifiableFeatures.TextSize))
                {
                    targetTextItem.FontSize = sourceTextItem.FontSize;
                }
            }

            // Image
            if (templateActionIcon.TryGetImageItem(out var sourceImageItem) && modifiedActionIcon.TryGetImageItem(out var targetImageItem))
            {
                if (features.HasFlag(ActionIconModifiableFeatures.ImageVisibility))
                {
                    targetImageItem.IsVisible = sourceImageItem.IsVisible;
                }

                if (features.HasFlag(ActionIconModifiableFeatures.ImageColor))
                {
                    targetImageItem.ImageColor = sourceImageItem.ImageColor;
                }

                if (features.HasFlag(ActionIconModifiableFeatures.ImageRotation))
                {
                    targetImageItem.ImageRotation = sourceImageItem.ImageRotation;
                }
            }

            return modifiedActionIcon;
        }

        #endregion
    }
}
