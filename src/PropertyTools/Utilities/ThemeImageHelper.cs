/*
 * Supplies small icon bitmaps and recolors them to a single theme color. LoadResourceBitmap looks
 * first in the assembly's embedded resources, then in a Resources folder beside the assembly file,
 * and finally draws a 16x16 replacement for the four names the fallback switch knows; any other
 * name yields null. CreateThemedBitmap and its native-size wrapper redraw such a bitmap as a
 * square in one color while keeping the source alpha. CreateDefaultModuleButtonIcon draws a
 * right-pointing triangle without any source image. Each returned bitmap is a new object that the
 * caller owns and should dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
namespace PropertyTools.Utilities
{
    internal static class ThemeImageHelper
    {
        internal static Bitmap LoadResourceBitmap(string fileName)
        {
            // For this one name the Resources folder on disk is never read: an embedded copy wins,
            // and otherwise the drawn fx glyph is returned.
            if(string.Equals(fileName, "Fx1515.png", StringComparison.OrdinalIgnoreCase))
            {
                return LoadEmbeddedResourceBitmap(fileName) ?? CreateFallbackBitmap(fileName);
            }
            var embedded = LoadEmbeddedResourceBitmap(fileName);
            if(embedded != null)
            {
                return embedded;
            }
            // If no directory can be taken from the assembly location, the application base
            // directory is used instead.
            var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
            var resourcePath = Path.Combine(executableDirectory, "Resources", fileName);
            if(!File.Exists(resourcePath))
            {
                return CreateFallbackBitmap(fileName);
            }
            // GDI+ keeps a path-loaded Bitmap tied to its file, so the copy is returned and the
            // original disposed; this releases the file as soon as the method returns.
            using(var sourceBitmap = new Bitmap(resourcePath))
            {
                return new Bitmap(sourceBitmap);
            }
        }
        private static Bitmap LoadEmbeddedResourceBitmap(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Embedded names carry a dotted folder prefix, so this matches any resource under a
            // Resources folder whatever the namespace before it. The first match in enumeration
            // order wins, and case is ignored.
            var suffix = ".Resources." + fileName;
            foreach(var name in assembly.GetManifestResourceNames())
            {
                if(name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using(var stream = assembly.GetManifestResourceStream(name))
                    {
                        // A matching name with no stream ends the search with null, and later
                        // names are not tried.
                        if(stream == null)
                        {
                            return null;
                        }
                        // A stream-backed Bitmap needs its stream kept open, so the pixels are
                        // copied into a new Bitmap before the stream is disposed.
                        using(var sourceBitmap = new Bitmap(stream))
                        {
                            return new Bitmap(sourceBitmap);
                        }
                    }
                }
            }
            return null;
        }
        private static Bitmap CreateFallbackBitmap(string fileName)
        {
            // Exact, case-sensitive names are matched here.
            switch(fileName)
            {
                case "Up.png":
                    return CreateArrowBitmap(up: true);
                case "Down.png":
                    return CreateArrowBitmap(up: false);
                case "Fx1515.png":
                    return CreateFxBitmap();
                case "coffee.png":
                    return CreateCoffeeBitmap();
                default:
                    return null;
            }
        }
        /// <summary>
        /// Draws a cup outline with rounded strokes 1.4 px wide: a handle arc on the right, the rim
        /// at y=4, two sides tapering down to the bottom at y=11, a wider base line at y=12.5, and
        /// two small upper half-arcs above the rim.
        /// </summary>
        private static Bitmap CreateCoffeeBitmap()
        {
            var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using(var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using(var pen = new Pen(Color.Black, 1.4f)
                {
                    LineJoin = LineJoin.Round,
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                })
                {
                    graphics.DrawArc(pen, 9.5f, 5.5f, 4f, 4f, -60f, 210f);
                    graphics.DrawLine(pen, 4f, 4f, 10f, 4f);
                    graphics.DrawLine(pen, 3.5f, 4f, 4.5f, 11f);
                    graphics.DrawLine(pen, 10f, 4f, 9.5f, 11f);
                    graphics.DrawLine(pen, 4.5f, 11f, 10f, 11f);
                    graphics.DrawLine(pen, 2f, 12.5f, 12f, 12.5f);
                    graphics.DrawArc(pen, 4.5f, 1.5f, 1.8f, 3.2f, 180f, 180f);
                    graphics.DrawArc(pen, 7f, 1f, 1.8f, 3.6f, 180f, 180f);
                }
            }
            return bitmap;
        }
        private static Bitmap CreateFxBitmap()
        {
            var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using(var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The font size is given in pixels, so the glyph fits the 16 px canvas regardless
                // of screen DPI; if the family is not installed, GDI+ substitutes another.
                using(var font = new Font("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Pixel))
                using(var brush = new SolidBrush(Color.Black))
                {
                    graphics.DrawString("fx", font, brush, new PointF(1f, 2f));
                }
            }
            return bitmap;
        }
        private static Bitmap CreateArrowBitmap(bool up)
        {
            var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using(var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Both triangles are 10 px wide, 7 px tall and centered on x=8: the up arrow has
                // its apex at (8,4) over a base at y=11, and the down arrow has a base at y=5 over
                // an apex at (8,12).
                var points = up
                    ? new[] { new Point(8, 4), new Point(3, 11), new Point(13, 11) }
                    : new[] { new Point(3, 5), new Point(13, 5), new Point(8, 12) };
                using(var brush = new SolidBrush(Color.Black))
                {
                    graphics.FillPolygon(brush, points);
                }
            }
            return bitmap;
        }
        internal static Bitmap CreateThemedBitmap(Bitmap sourceImage, int targetHeight, Color iconColor, bool forceOpaque = false)
        {
            if(sourceImage == null)
            {
                return null;
            }
            // Zero or negative heights are raised to 1, giving a 1x1 result. The output is always
            // square, so a non-square source is stretched: a 16x8 source at height 24 becomes
            // 24x24.
            var size = Math.Max(1, targetHeight);
            var target = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using(var graphics = Graphics.FromImage(target))
            using(var attributes = new ImageAttributes())
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                // The matrix zeroes every source color channel, keeps alpha and adds the icon
                // color as a constant. The result is the icon color at the source pixel's alpha,
                // e.g. source (A128, 200,50,10) with icon (0,120,215) becomes (A128, 0,120,215).
                // The icon color's own alpha is not applied.
                var colorMatrix = new ColorMatrix
                {
                    Matrix00 = 0f,
                    Matrix11 = 0f,
                    Matrix22 = 0f,
                    Matrix33 = 1f,
                    Matrix40 = iconColor.R / 255f,
                    Matrix41 = iconColor.G / 255f,
                    Matrix42 = iconColor.B / 255f,
                    Matrix44 = 1f
                };
                attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                graphics.DrawImage(
                    sourceImage,
                    new Rectangle(0, 0, size, size),
                    0,
                    0,
                    sourceImage.Width,
                    sourceImage.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
            // Every pixel with any alpha, including faint anti-aliased edge pixels left by bicubic
            // scaling, is set to the fully opaque icon color. Only pixels with alpha exactly 0
            // stay transparent, so edges come out hard.
            if(forceOpaque)
            {
                for(var y = 0; y < target.Height; y++)
                {
                    for(var x = 0; x < target.Width; x++)
                    {
                        var pixel = target.GetPixel(x, y);
                        if(pixel.A != 0)
                        {
                            target.SetPixel(x, y, Color.FromArgb(255, iconColor));
                        }
                    }
                }
            }
            return target;
        }
        internal static Bitmap CreateThemedBitmapAtNativeSize(Bitmap sourceImage, Color iconColor, bool forceOpaque = false)
        {
            if(sourceImage == null)
            {
                return null;
            }
            // The larger source side becomes the square size: a 32x16 image yields a 32x32 result.
            return CreateThemedBitmap(sourceImage, Math.Max(sourceImage.Width, sourceImage.Height), iconColor, forceOpaque);
        }
        internal static Bitmap CreateDefaultModuleButtonIcon(int size, Color color)
        {
            // Size must be positive, because the Bitmap constructor throws for zero or negative
            // dimensions.
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using(var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // For size 16, inset is 3, so the triangle is (3,3), (13,8), (3,13). Sizes below
                // 10 would give an inset of 0, so it is clamped to 1.
                var inset = Math.Max(1, size / 5);
                var points = new[]
                {
                    new PointF(inset, inset),
                    new PointF(size - inset, size / 2f),
                    new PointF(inset, size - inset)
                };
                using(var brush = new SolidBrush(color))
                {
                    graphics.FillPolygon(brush, points);
                }
            }
            return bitmap;
        }
    }
}
