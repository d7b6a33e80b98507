/*
 * Images from installed image library packages. An image is a file in the library's package
 * folder (LibraryPackageHelpers' folder for IconLibrary packages), named as asked or with a .png,
 * .svg or .jpg extension added; it is returned as PNG bytes of the asked image size (vector images
 * are rasterised at that size).
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    public sealed class PluginImages
    {
        /// <summary>The folder of the image libraries in the library packages' folder.</summary>
        public const String DirectoryName = "Icons";

        private static readonly String[] ImageFileExtensions = { String.Empty, ".png", ".svg", ".jpg" };

        public static PluginImages Instance { get; } = new PluginImages();

        public Boolean TryGetImageBytes(String imageName, String imageLibrary, PluginImageSize imageSize, ref Byte[] imageBytes)
        {
            if (String.IsNullOrEmpty(imageName) || String.IsNullOrEmpty(imageLibrary))
            {
                return false;
            }

            var directoryPath = GetLibraryDirectoryPath(imageLibrary);
            foreach (var extension in ImageFileExtensions)
            {
                var filePath = directoryPath == null ? null : IoHelpers.CombinePathSafe(directoryPath, imageName + extension);
                if (!IoHelpers.FileExists(filePath))
                {
                    continue;
                }

                var fileBytes = File.ReadAllBytes(filePath);
                var image = fileBytes.IsVectorImage() ? fileBytes.VectorToBitmap(imageSize.GetWidth(), imageSize.GetHeight()) : fileBytes.ToImage();
                if (image == null)
                {
                    Tracer.Warning($"Image '{filePath}' cannot be read");
                    return false;
                }

                image.Resize(imageSize);
                imageBytes = image.ToArray();
                return true;
            }

            return false;
        }

        private static String GetLibraryDirectoryPath(String imageLibrary) => LibraryPackageHelpers.GetPackageDirectoryPath(LibraryPackageType.IconLibrary, imageLibrary);
    }
}
