/*
 * Turns an Inventor document's thumbnail picture into a Bitmap and builds a string key for a
 * document. ReadThumbnail converts the COM picture through a nested AxHost subclass and returns
 * null instead of throwing. GetDocumentKey prefers the full file name and falls back to the
 * display name, then to an empty string.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Document thumbnail helper.
    /// </summary>
    public static class DocumentThumbnailHelper
    {
        public static Bitmap? ReadThumbnail(Document? document)
        {
            if (document == null)
            {
                return null;
            }

            try
            {
                // The AxHost subclass is used because GetPictureFromIPicture is a protected static
                // member of AxHost.
                var image = AxHostConverter.Convert(document.Thumbnail);
                if (image == null)
                {
                    return null;
                }

                if (image is Bitmap bitmap)
                {
                    return bitmap;
                }

                // Other image types, such as metafiles, are redrawn onto a 32bpp ARGB bitmap of
                // the same size and the source is disposed. A Bitmap result is returned as is.
                // Either way the caller owns the returned object.
                var converted = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(converted))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                image.Dispose();
                return converted;
            }
            catch
            {
                // Any failure in reading or converting the thumbnail yields null.
                return null;
            }
        }

        internal static string GetDocumentKey(Document? document)
        {
            if (document == null)
            {
                return string.Empty;
            }

            try
            {
                // A blank file name, or a COM or InvalidOperationException from reading it, falls
                // through to DisplayName. A failure there returns an empty key.
                if (!string.IsNullOrWhiteSpace(document.FullFileName))
                {
                    return document.FullFileName;
                }
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                return document.DisplayName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The private constructor with an empty class id means this type is never instantiated. It
        /// exists only to reach AxHost's protected static method.
        /// </summary>
        private class AxHostConverter : AxHost
        {
            private AxHostConverter()
                : base(string.Empty)
            {
            }

            public static Image Convert(object ipic)
            {
                return (Image)GetPictureFromIPicture(ipic);
            }
        }
    }
}
