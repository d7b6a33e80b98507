/*
 * The sizes of action images. Each value is the image's width in pixels, so a pixel width can be
 * cast to the enum and back. Width60 and Width90 buttons keep a 15-pixel margin round the image.
 */
namespace Zalbevan
{
    using System;

    public enum PluginImageSize
    {
        Width60 = 60,
        Width90 = 90,
        Width115 = 115,
    }

    public static class PluginImageSizeExtensions
    {
        public static Int32 GetWidth(this PluginImageSize imageSize) => (Int32)imageSize;

        /// <summary>The images are square.</summary>
        public static Int32 GetHeight(this PluginImageSize imageSize) => (Int32)imageSize;

        public static Int32 GetButtonWidth(this PluginImageSize imageSize) => imageSize.GetWidth() + GetButtonMargins(imageSize);

        public static Int32 GetButtonHeight(this PluginImageSize imageSize) => imageSize.GetHeight() + GetButtonMargins(imageSize);

        /// <summary>The name that files and folders of images of this size carry, such as "Width90".</summary>
        public static String GetFolderName(this PluginImageSize imageSize) => imageSize.ToString();

        private static Int32 GetButtonMargins(PluginImageSize imageSize) => imageSize == PluginImageSize.Width60 || imageSize == PluginImageSize.Width90 ? 30 : 0;
    }
}
