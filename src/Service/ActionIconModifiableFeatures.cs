/*
 * Bit flags for icon features that may be changed, grouped by range: general features in the low
 * bits, text from 0x10000 and image from 0x1000000.
 */
namespace Zalbevan.Service;

[Flags]
public enum ActionIconModifiableFeatures
{
    None = 0,
    Layout = 1,
    BackgroundColor = 2,

    TextVisibility = 0x10000,
    TextColor = 0x20000,
    FontName = 0x40000,
    FontSize = 0x80000,

    ImageVisibility = 0x1000000,
    ImageColor = 0x2000000,
    ImageRotation = 0x4000000,
}
