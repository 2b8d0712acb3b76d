// Stand-in for BitmapConverter of OpenCvSharp4.Extensions (that package is not served here).
// GDI+ only writes the bitmap as BMP, and OpenCV decodes it: libgdiplus can't code JPEG once OpenCV is loaded.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// This stub always gives three channels, whereas the library keeps four for a 32-bit ARGB
        /// bitmap.
        /// </summary>
        public static Mat ToMat(Bitmap src)
        {
            using (var stream = new MemoryStream())
            {
                src.Save(stream, ImageFormat.Bmp);
                return Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
            }
        }
    }
}
