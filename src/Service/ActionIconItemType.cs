/*
 * Kind of content an icon item holds: nothing, text or image.
 */
namespace Zalbevan.Service;

public enum ActionIconItemType
{
    None, Text, Image
}
