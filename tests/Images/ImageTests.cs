namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using SkiaSharp;
    using Xunit;
    using Zalbevan.Service;

    public class ImageTests
    {
        private static readonly BitmapColor Red = new BitmapColor(0xFFFF0000);

        [Fact]
        public void TextImageShowsTheLabelAndAnEmptyNameIsUnknown()
        {
            var image = ActionImageBuilder.GetTextImage("Hello world", "Core___Hello", null, PluginImageSize.Width90, BitmapRotation.Clockwise0, BitmapColor.White, BitmapColor.Black, ActionImageBuilderFlags.None);
            Assert.Equal(ActionImageType.Text, image.ImageType);
            using var bitmap = Decode(image.ToArray(), 120, 120);
            Assert.True(CountNear(bitmap, SKColors.White, 15, 15, 90, 90) > 20);
            Assert.Equal(SKColors.Black, bitmap.GetPixel(5, 5));

            var unknown = ActionImageBuilder.GetTextImage(null, "Core___Hello", null, PluginImageSize.Width115, BitmapRotation.Clockwise0, BitmapColor.White, new BitmapColor(), ActionImageBuilderFlags.None);
            Assert.Equal(ActionImageType.Unknown, unknown.ImageType);
            using var unknownBitmap = Decode(unknown.ToArray(), 115, 115);
            Assert.True(CountNear(unknownBitmap, SKColors.White, 0, 0, 115, 115) > 10);
        }

        [Fact]
        public void BitmapImageGetsTheValueStripAndIsTurnedClockwise()
        {
            var png = Square(40, Red);
            var image = ActionImageBuilder.GetBitmapImage(png.ToImage(), "Core___Volume", "50%", PluginImageSize.Width115, BitmapRotation.Clockwise90, BitmapColor.White, BitmapColor.Black, ActionImageBuilderFlags.None);
            Assert.Equal(ActionImageType.Bitmap, image.ImageType);
            using var bitmap = Decode(image.ToArray(), 115, 115);

            // Drawn 60 px wide, centred and moved 20 px left of the strip, then turned: the red
            // square ends up above the centre, and the value's white text below it.
            Assert.Equal(SKColors.Red, bitmap.GetPixel(57, 20));
            Assert.NotEqual(SKColors.Red, bitmap.GetPixel(20, 57));
            Assert.True(CountNear(bitmap, SKColors.White, 0, 55, 115, 30) > 10);
        }

        [Fact]
        public void LibraryImagesComeFromTheIconLibraryFolder()
        {
            var library = "tests-" + Guid.NewGuid().ToString("N");
            var directoryPath = LibraryPackageHelpers.GetPackageDirectoryPath(LibraryPackageType.IconLibrary, library);
            Directory.CreateDirectory(directoryPath);
            try
            {
                File.WriteAllText(Path.Combine(directoryPath, "dot.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><rect width=\"10\" height=\"10\" fill=\"#F00\"/></svg>");
                var image = ActionImageBuilder.GetLibraryImage("dot", library, "Core___Dot", PluginImageSize.Width90, BitmapRotation.Clockwise0, ActionImageBuilderFlags.None);
                Assert.Equal(ActionImageType.Bitmap, image.ImageType);
                using var bitmap = Decode(image.ToArray(), 120, 120);
                Assert.Equal(SKColors.Red, bitmap.GetPixel(60, 60));
                Assert.Equal(SKColors.Black, bitmap.GetPixel(5, 5));

                Assert.Null(ActionImageBuilder.GetLibraryImage("none", library, "Core___Dot", PluginImageSize.Width90, BitmapRotation.Clockwise0, ActionImageBuilderFlags.None));
                Assert.Null(ActionImageBuilder.GetLibraryImage("../" + library + "/dot", "x", "Core___Dot", PluginImageSize.Width90, BitmapRotation.Clockwise0, ActionImageBuilderFlags.None));
            }
            finally
            {
                Directory.Delete(directoryPath, true);
            }
        }

        [Fact]
        public void EmptyAndUnknownImagesHaveTheirSizes()
        {
            using var empty = Decode(ActionImageBuilder.GetEmptyImage(PluginImageSize.Width60, false), 60, 60);
            Assert.Equal(SKColors.Black, empty.GetPixel(30, 30));
            Assert.Equal(SKColors.Black, empty.GetPixel(0, 59));

            // The placeholder art is an empty SVG, so the unknown image is the art's transparent canvas.
            using var unknown = Decode(ActionImageBuilder.GetUnknownImage(PluginImageSize.Width90, true, true), 90, 90);
            Assert.Equal(0, unknown.GetPixel(45, 45).Alpha);
            Assert.NotNull(EmbeddedResources.ReadBinaryFile("Zalbevan.BelraNix.Icons.no-entry.svg"));
        }

        [Fact]
        public void ActionIconIsReadChangedWrittenReadBackAndRendered()
        {
            var folder = Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var filePath = Path.Combine(folder, "icon." + ActionIcon.FileExtenstion);
            File.WriteAllText(filePath, "{ \"BackgroundColor\": \"#FF204080\", \"Items\": [" +
                "{ \"ItemType\": \"Image\", \"Image\": \"" + Convert.ToBase64String(Square(10, Red)) + "\", \"ImageRotation\": \"Clockwise90\" }," +
                "{ \"ItemType\": \"Text\", \"Text\": \"Play\", \"TextColor\": \"#FFFFFF\", \"FontSize\": 20, \"Area\": { \"X\": 0, \"Y\": 40, \"Width\": 57, \"Height\": 17 } } ] }");

            Assert.True(ActionIcon.TryReadFromFile(filePath, out var icon));
            icon.SetText("Stop");
            Assert.True(icon.WriteToFile(filePath));
            var json = File.ReadAllText(filePath);
            Assert.Contains("\"ItemType\": \"Text\"", json);
            Assert.Contains("\"Clockwise90\"", json);

            Assert.True(ActionIcon.TryReadFromFile(filePath, out var readBack));
            Assert.True(readBack.TryGetText(out var text));
            Assert.Equal("Stop", text);
            Assert.True(readBack.TryGetImageItem(out var imageItem));
            Assert.Equal(BitmapRotation.Clockwise90, imageItem.ImageRotation);
            Assert.Equal(0xFF204080u, readBack.BackgroundColor.ARGB);

            // The image item keeps the full default area, so it covers the whole icon; the text
            // is drawn over its lower part.
            using var bitmap = Decode(ActionIconBuilder.CreateImage(PluginImageSize.Width90, readBack, ActionImageBuilderFlags.None).ToArray(), 90, 90);
            Assert.Equal(SKColors.Red, bitmap.GetPixel(85, 5));
            Assert.Equal(SKColors.Red, bitmap.GetPixel(5, 60));
            Assert.True(CountNear(bitmap, SKColors.White, 0, 63, 90, 27) > 10);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IconRulesBackgroundOutlineAndColours()
        {
            // The outline of the item whose 1-based index sits in the flag bits is black on a light
            // background, white on a dark one.
            var icon = ActionIcon.Create("A", BitmapColor.Black, BitmapColor.White);
            icon.Items[0].Area.Set(10, 10, 37, 37);
            var outlineItem1 = (ActionImageBuilderFlags)(1 << (Int32)ActionImageBuilderFlags.LastEntryBitIndex);
            using var light = Decode(ActionIconBuilder.CreateImage(57, 57, icon, outlineItem1).ToArray(), 57, 57);
            Assert.Equal(SKColors.Black, light.GetPixel(10, 30));
            icon.BackgroundColor = BitmapColor.Black;
            using var dark = Decode(ActionIconBuilder.CreateImage(57, 57, icon, outlineItem1).ToArray(), 57, 57);
            Assert.Equal(SKColors.White, dark.GetPixel(10, 30));

            // A transparent background becomes black only with ReplaceTransparentBackground.
            icon.BackgroundColor = BitmapColor.Transparent;
            using var clear = Decode(ActionIconBuilder.CreateImage(57, 57, icon, ActionImageBuilderFlags.None).ToArray(), 57, 57);
            Assert.Equal(0, clear.GetPixel(1, 1).Alpha);
            using var replaced = Decode(ActionIconBuilder.CreateImage(57, 57, icon, ActionImageBuilderFlags.ReplaceTransparentBackground).ToArray(), 57, 57);
            Assert.Equal(SKColors.Black, replaced.GetPixel(1, 1));

            // Colours read as "#AARRGGBB", "#RRGGBB" or a number; anything else fails the read.
            Assert.True(ActionIcon.TryParse("{ \"BackgroundColor\": 4278190335 }", out var numbered));
            Assert.Equal(0xFF0000FFu, numbered.BackgroundColor.ARGB);
            Assert.False(ActionIcon.TryParse("{ \"BackgroundColor\": \"blue\" }", out _));
        }

        [Fact]
        public void VectorImagesAreRasterisedAndTinted()
        {
            var svg = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><rect x=\"0\" y=\"0\" width=\"5\" height=\"10\" fill=\"#000\"/></svg>");
            Assert.True(svg.IsVectorImage());
            Assert.False(Square(4, Red).IsVectorImage());
            Assert.False(((Byte[])null).IsVectorImage());

            using var tinted = Decode(svg.VectorToBitmap(20, 20, Red).ToArray(), 20, 20);
            Assert.Equal(SKColors.Red, tinted.GetPixel(2, 10));
            Assert.Equal(0, tinted.GetPixel(17, 10).Alpha);

            using var unreadable = Decode(new Byte[] { 1, 2, 3 }.VectorToBitmap(8, 6).ToArray(), 8, 6);
            Assert.Equal(0, unreadable.GetPixel(4, 3).Alpha);
        }

        private static Byte[] Square(Int32 size, BitmapColor color)
        {
            using var builder = new BitmapBuilder(size, size);
            builder.Clear(color);
            return builder.ToArray();
        }

        private static SKBitmap Decode(Byte[] png, Int32 width, Int32 height)
        {
            var bitmap = SKBitmap.Decode(png);
            Assert.NotNull(bitmap);
            Assert.Equal(width, bitmap.Width);
            Assert.Equal(height, bitmap.Height);
            return bitmap;
        }

        private static Int32 CountNear(SKBitmap bitmap, SKColor color, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            var count = 0;
            for (var j = y; j < y + height; j++)
            {
                for (var i = x; i < x + width; i++)
                {
                    var pixel = bitmap.GetPixel(i, j);
                    if (Math.Abs(pixel.Red - color.Red) + Math.Abs(pixel.Green - color.Green) + Math.Abs(pixel.Blue - color.Blue) < 60 && pixel.Alpha > 200)
                    {
                        count++;
                    }
                }
            }

            return count;
        }
    }
}
