/*
 * Icon layouts by content, from none up to text, image and text.
 */
namespace Zalbevan.Service;

public enum ActionIconType
{
    None, ImageOnly, TextOnly, ImageAndText, TextAndImageAndText
}
