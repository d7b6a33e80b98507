/*
 * A colour held as one ARGB value. Zero means "no colour" (not valid); Transparent has alpha 0
 * with white channels, so it is a valid colour. BitmapColorConverter writes it to JSON as
 * "#AARRGGBB" and reads that form, "#RRGGBB" or a number.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;
    using SkiaSharp;

    public readonly struct BitmapColor
    {
        public const UInt32 ARGB_GRAY = 0xFF808080;

        public static readonly BitmapColor Transparent = new BitmapColor(0x00FFFFFF);
        public static readonly BitmapColor Black = new BitmapColor(0xFF000000);
        public static readonly BitmapColor White = new BitmapColor(0xFFFFFFFF);

        public BitmapColor(UInt32 argb)
        {
            this.ARGB = argb;
        }

        /// <summary>The colour's channels with another alpha (0 to 255).</summary>
        public BitmapColor(BitmapColor color, Int32 alpha)
            : this(((UInt32)(alpha & 0xFF) << 24) | (color.ARGB & 0x00FFFFFF))
        {
        }

        public UInt32 ARGB { get; }

        public Int32 A => (Int32)(this.ARGB >> 24);

        public Int32 R => (Int32)((this.ARGB >> 16) & 0xFF);

        public Int32 G => (Int32)((this.ARGB >> 8) & 0xFF);

        public Int32 B => (Int32)(this.ARGB & 0xFF);

        /// <summary>The colour, or the default when it is unset (zero).</summary>
        public static UInt32 GetValidColor(UInt32 argbColor, UInt32 defaultArgbColor) => argbColor != 0 ? argbColor : defaultArgbColor;

        public Boolean IsValid() => this.ARGB != 0;

        public Boolean IsTransparent() => this.A == 0;

        internal SKColor ToSKColor() => new SKColor(this.ARGB);
    }

    public class BitmapColorConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType) => objectType == typeof(BitmapColor);

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer) => writer.WriteValue("#" + ((BitmapColor)value).ARGB.ToString("X8", CultureInfo.InvariantCulture));

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    return new BitmapColor(Convert.ToUInt32(reader.Value, CultureInfo.InvariantCulture));

                case JsonToken.String:
                    var text = ((String)reader.Value).TrimStart('#');
                    if (!UInt32.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb) || (text.Length != 6 && text.Length != 8))
                    {
                        throw new JsonSerializationException($"'{reader.Value}' is not a colour");
                    }

                    return new BitmapColor(text.Length == 6 ? argb | 0xFF000000 : argb);

                default:
                    return new BitmapColor();
            }
        }
    }
}
