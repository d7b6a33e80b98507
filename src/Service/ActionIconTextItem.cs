/*
 * Describes a text piece of an icon: its text, color, font size and font family, which the
 * renderer passes to DrawText.
 */
namespace Zalbevan.Service
{
    using System;
    using Newtonsoft.Json;

    public class ActionIconTextItem : ActionIconItem
    {
        public const Int32 DefaultFontSize = 5;

        private String text;

        private String originalText;

        private BitmapColor textColor = ActionIcon.DefaultForegroundColor;
        /// <summary>
        /// The renderer clamps FontSize to 1..43 and halves it, so this default of 14 becomes a
        /// scale of 7.
        /// </summary>
        private Int32 fontSize = 14;
        private String fontFamily = "Arial";

        public ActionIconTextItem() => this.ItemType = ActionIconItemType.Text;

        /// <summary>
        /// The parameterless constructor keeps the "Arial" field default, but this one sets the
        /// font family to "Open Sans".
        /// </summary>
        public ActionIconTextItem(String text)
        {
            this.textColor = ActionIcon.DefaultForegroundColor;
            this.fontSize = 14;
            this.fontFamily = "Open Sans";

            this.ItemType = ActionIconItemType.Text;
            this.Text = text;
        }

        public String Text
        {
            get => this.text;
            set => this.text = value;
        }

        public String OriginalText
        {
            get => this.originalText;
            set => this.originalText = value;
        }

        /// <summary>
        /// An all-zero color stays invisible, but a color with zero alpha and other channels set is
        /// drawn by the renderer with 200 as its alpha.
        /// </summary>
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor TextColor
        {
            get => this.textColor;
            set => this.textColor = value;
        }

        public Int32 FontSize
        {
            get => this.fontSize;
            set => this.fontSize = value;
        }

        public String FontName
        {
            get => this.fontFamily;
            set => this.fontFamily = value;
        }

    }
}
