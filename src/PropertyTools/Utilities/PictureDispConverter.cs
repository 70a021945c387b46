using stdole;

namespace PropertyTools.Utilities;

/// <summary>
/// Turns a bitmap into the picture object that ButtonDefinition icons take. Callers dispose their
/// bitmap right after the call, so the picture keeps its own copy of the image.
/// </summary>
internal static class PictureDispConverter
{
    public static IPictureDisp ToIPictureDisp(Image image)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        return new ManagedPictureDisp(new Bitmap(image));
    }

    /// <summary>
    /// A picture that holds the image itself rather than a GDI handle.
    /// </summary>
    internal sealed class ManagedPictureDisp : IPictureDisp
    {
        internal ManagedPictureDisp(Image image)
        {
            Image = image;
        }

        public Image Image { get; }

        /// <summary>
        /// No GDI bitmap handle stands behind this picture.
        /// </summary>
        public int Handle => 0;
    }
}
