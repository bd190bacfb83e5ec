using System.Drawing;
using System.Drawing.Imaging;

namespace SplitWmvToBmps
{
    /// <summary>
    /// Provides some helping methods to do conversions on images.
    /// </summary>
    internal static class ImageHelper
    {
        private static byte[,,] _rgb;

        static ImageHelper()
        {
            OptimizeCalculations();
        }

        private static void OptimizeCalculations()
        {
            // A 16 MB lookup table built once per process, so each pixel costs one array read
            // instead of three multiplies.
            _rgb = new byte[256, 256, 256];

            for (int i = 0; i <= 255; i++)
            {
                for (int k = 0; k <= 255; k++)
                {
                    for (int l = 0; l <= 255; l++)
                    {
                        // Weighted sum truncated toward zero; the weights add to 1.0, so
                        // 255,255,255 gives 255 and the byte never overflows.
                        _rgb[i, k, l] = (byte)(0.3 * i + 0.59 * k + 0.11 * l);
                    }

                }
            }
        }

        /// <summary>
        /// Returns a new 24 bpp bitmap holding a grayscale version of the original image.
        /// </summary>
        public static Bitmap MakeGrayscale(Bitmap original)
        {
            //create a blank bitmap the same size as original
            Bitmap newBitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format24bppRgb);

            //get a pointer to the original image and its size
            BitmapData originalData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            //and a new image and its size
            BitmapData newData = newBitmap.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            // Three bytes per pixel in Format24bppRgb; rows are addressed through Stride, which
            // may include padding past Width * 3.
            int bytesPerPixel = 3;

            //loop through the pixels of the images to set each pixel in our new image to a grayscale version of the pixel on the original
            for (int y = 0; y < original.Height; y++)
            {
                unsafe
                {
                    byte* originalRow = (byte*)originalData.Scan0 + (y * originalData.Stride);
                    byte* newRow = (byte*)newData.Scan0 + (y * newData.Stride);

                    for (int x = 0; x < original.Width; x++)
                    {
                        int xIndx = x * bytesPerPixel;
                        // Bytes are stored in B, G, R order, so index +2 is red and feeds the 0.3
                        // weight.
                        byte grayScale = _rgb[originalRow[xIndx + 2], originalRow[xIndx + 1], originalRow[xIndx]];

                        newRow[xIndx + 0] = grayScale;
                        newRow[xIndx + 1] = grayScale;
                        newRow[xIndx + 2] = grayScale;
                    }

                }
            }

            // Both bitmaps must be unlocked before the new one is saved or the original is
            // disposed.
            newBitmap.UnlockBits(newData);
            original.UnlockBits(originalData);

            return newBitmap;
        }
    }
}
