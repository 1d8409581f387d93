using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CYVELIA.AR.Remote.Base;

namespace CYVELIA.AR.Remote.Client.Helper
{
    /// <summary>
    /// Raw data is packed row by row, Width * BytesPerPixel bytes per row with no padding. Images
    /// deeper than 8 bits are read from the first two bytes of each pixel, low byte first, and
    /// 8-bit images from the first byte only.
    /// </summary>
    public static class ImageTools
    {
        /// <summary>
        /// Returns the mean pixel value of an 16bit image.
        /// </summary>
        /// <param name="imgInfo">The source image info of the input raw image</param>
        /// <param name="rawImgData">A pointer to the input raw image data</param> 
        /// <returns>The mean pixel value</returns>
        public static double GetMeanPixValue(ImageInfo imgInfo, byte[] rawImgData)
        {
            // Computed from the histogram, so it inherits its checks: zero width or height throws,
            // which keeps divider above zero. Example: two pixels at 10 and two at 20 give (20 +
            // 40) / 4 = 15.
            var histo = CreateHistogram(imgInfo, rawImgData);
            long dividend = 0;
            long divider = 0;
            for (int i = 0; i < histo.Length; i++)
            {
                dividend += (long) histo[i] * i;
                divider += histo[i];
            }
            return (double) dividend / divider;
        }

        /// <summary>
        /// Gets the minimal and maximal pixel values of a 16bit image.
        /// </summary>
        /// <param name="imgInfo">The source image info of the input raw image</param>
        /// <param name="rawImgData">A pointer to the input raw image data</param> 
        /// <param name="minPixVal">Minimal pixel value of the image</param>
        /// <param name="maxPixVal">Maximal pixel value of the image</param>
        /// <param name="cutOffValueInPercent">0-100% percent of the pixel range will be cutted at the start and end of the spectrum</param>
        public static void GetMinMaxPixValue(ImageInfo imgInfo, byte[] rawImgData, out ushort minPixVal, out ushort maxPixVal, double cutOffValueInPercent)
        {
            // The valid range is 0 up to but excluding 100. A value of 0 gives the true minimum
            // and maximum.
            if (cutOffValueInPercent < 0 || cutOffValueInPercent >= 100)
                throw new ArgumentOutOfRangeException("cutOffValueInPercent");

            var histo = CreateHistogram(imgInfo, rawImgData);

            minPixVal = 0;
            maxPixVal = 0;
            int sum = histo.Sum(x => x);
            // Example: 1000 pixels at 5% give a threshold of 50. The minimum is the first
            // non-empty bin where the running count from the low end reaches 50, and the maximum
            // is found the same way from the high end.
            double cutOffValue = cutOffValueInPercent * sum / 100;
            int partsum = 0; 
            for (int i = 0; i < histo.Length; i++)
            {
                partsum += histo[i];
                // Empty bins are skipped, so the result is always a value that occurs in the
                // image.
                if (histo[i] != 0 && partsum >= cutOffValue)
                {
                    minPixVal = (ushort) i;
                    break;
                }
            }
            partsum = 0;
            for (int i = histo.Length - 1; i >= 0; i--)
            {
                partsum += histo[i];
                if (histo[i] != 0 && partsum >= cutOffValue)
                {
                    maxPixVal = (ushort) i;
                    break;
                }
            }
        }

        /// <summary>
        /// Gets the minimal and maximal pixel values of a 16bit image.
        /// </summary>
        /// <param name="imgInfo">The source image info of the input raw image</param>
        /// <param name="rawImgData">A pointer to the input raw image data</param>
        /// <param name="minPixVal">Minimal pixel value of the image</param>
        /// <param name="maxPixVal">Maximal pixel value of the image</param>
        public static void GetMinMaxPixValue(ImageInfo imgInfo, byte[] rawImgData, out ushort minPixVal, out ushort maxPixVal)
        {
            var histo = CreateHistogram(imgInfo, rawImgData);

            minPixVal = 0; 
            maxPixVal = 0;
            // Same result as the cut-off overload with 0%.
            for (int i = 0; i < histo.Length; i++)
            {
                if (histo[i] != 0)
                {
                    minPixVal = (ushort) i;
                    break;
                }
            }
            for (int i = histo.Length - 1; i >= 0; i--)
            {
                if (histo[i] != 0)
                {
                    maxPixVal = (ushort) i;
                    break;
                }
            }
        }

        /// <summary>
        /// Creates a histogram from 16bit image data.
        /// </summary>
        /// <param name="imgInfo">The source image info of the input raw image</param>
        /// <param name="rawImgData">A pointer to the input raw image data</param>
        /// <returns>An array with the length 2^bitdepth(imgInfo). An array fiels contains the number of the pixels with the index-value in the image.</returns>
        public static int[] CreateHistogram(ImageInfo imgInfo, byte[] rawImgData)
        {
            if ((imgInfo.Bitdepth < 8 || imgInfo.Bitdepth > 16))
                throw new ArgumentException("Source image bitdepth error (> 8 and < 16)");
            if (imgInfo.Width == 0 || imgInfo.Height == 0)
                throw new ArgumentException("Source image is empty");

            // Subtraction binds tighter than the shift, so this is 2 << (Bitdepth - 1), i.e.
            // 2^Bitdepth entries, for example 4096 for 12 bit. Pixel values must fit in Bitdepth
            // bits or indexing throws.
            var histo = new int[2 << (int) imgInfo.Bitdepth - 1];

            // BytesPerPixel must match the data: 1 is enough for 8 bit, but deeper images need at
            // least 2 because the byte at offset +1 is read.
            int imgPitch = (int) (imgInfo.Width * imgInfo.BytesPerPixel);
            int bytePerPixel = (int) imgInfo.BytesPerPixel;

            if (imgInfo.Bitdepth == 8)
            {
                for (uint y = 0; y < imgInfo.Height; y++)
                {
                    for (uint x = 0; x < imgInfo.Width; x++)
                    {
                        int p = rawImgData[y*imgPitch + x*bytePerPixel];
                        histo[p]++;
                    }
                }
            }
            else
            {
                for (uint y = 0; y < imgInfo.Height; y++)
                {
                    for (uint x = 0; x < imgInfo.Width; x++)
                    {
                        // Little-endian: the bytes 0x34, 0x12 give 0x1234 = 4660.
                        int p = (rawImgData[y * imgPitch + x * bytePerPixel + 1]) * 256 +
                                        rawImgData[y * imgPitch + x * bytePerPixel];
                        histo[p]++;
                    }
                }
            }
            return histo;
        }

        public static Bitmap ConvertRawImg2Bitmap8Bpp(ImageInfo imgInfo, byte[] rawImgData)
        {
            // The default window is the full range, 0 to 2^Bitdepth - 1, for example 0..4095 for
            // 12 bit.
            return ConvertRawImg2Bitmap8Bpp(imgInfo, rawImgData, 0, (uint)(2 << ((int)imgInfo.Bitdepth - 1)) - 1);
        }

        /// <summary>
        /// Converts an (8-16 bit) raw image to an 8 bit bitmap image.
        /// </summary>
        /// <param name="imgInfo">The source image info of the input raw image</param>
        /// <param name="rawImgData">A pointer to the input raw image data</param>
        /// <param name="minPixCount">Minimum pixel count to convert</param>
        /// <param name="maxPixCount">Maximum pixel count to convert</param>
        /// <returns>A bitmap with the result image</returns>
        public static unsafe Bitmap ConvertRawImg2Bitmap8Bpp(ImageInfo imgInfo, byte[] rawImgData, uint minPixCount, uint maxPixCount)
        {
            if ((imgInfo.Bitdepth < 8 || imgInfo.Bitdepth > 16))
                throw new ArgumentException("Source image bitdepth error (> 8 and < 16)");
            if (imgInfo.Width == 0 || imgInfo.Height == 0)
                throw new ArgumentException("Source image is empty");
            // Must be strictly less, since max - min is the divisor below.
            if (minPixCount >= maxPixCount)
                throw new ArgumentException("MaxPixCount have not be bigger than minPixCount");

            Bitmap bitmap = new Bitmap((int)imgInfo.Width, (int)imgInfo.Height, PixelFormat.Format8bppIndexed);

            // Set the palette to a gray-scaled palette.
            var cp = bitmap.Palette;
            // Bitmap.Palette returns a copy, so the edited copy must be assigned back afterwards
            // or the bitmap keeps its default palette.
            var entries = cp.Entries;
            for (int i = 0x0; i < 0x100; i++)
            {
                entries[i] = Color.FromArgb(i, i, i);
            }
            bitmap.Palette = cp;

            BitmapData dstData = null;
            try
            {
                dstData = bitmap.LockBits(new Rectangle(0, 0, (int) imgInfo.Width, (int) imgInfo.Height),
                    ImageLockMode.WriteOnly, bitmap.PixelFormat);

                int imgPitch = (int) (imgInfo.Width*imgInfo.BytesPerPixel);
                int bytesPerPixel = (int) imgInfo.BytesPerPixel;
                int bitmapPitch = dstData.Stride;

                // The table covers every 16-bit value, so any two-byte pixel can index it whatever
                // Bitdepth says.
                byte[] colorConvTab = new byte[0x10000];

                // Build up color convert table
                for (int i = 0; i < colorConvTab.Length; i++)
                {
                    // int minus uint is evaluated as long, so values below min go negative and
                    // clamp to 0. Example with min 1000 and max 2000: 1500 maps to 128, and 2000
                    // maps to 256, which clamps to 255.
                    int v = (int)(((i - minPixCount)*256.0)/(maxPixCount - minPixCount));
                    colorConvTab[i] = (byte) Math.Max(0, Math.Min(255, v));
                }

                if (imgInfo.Bitdepth == 8)
                {
                    for (int y = 0; y < dstData.Height; y++)
                    {
                        for (int x = 0; x < dstData.Width; x++)
                        {
                            // Destination rows advance by Stride, which may be padded beyond
                            // Width, while source rows are packed.
                            byte p = rawImgData[y*imgPitch + x*bytesPerPixel];
                            ((byte*) dstData.Scan0.ToPointer())[y*bitmapPitch + x] = colorConvTab[p];
                        }
                    }
                }
                else
                {
                    for (int y = 0; y < dstData.Height; y++)
                    {
                        for (int x = 0; x < dstData.Width; x++)
                        {
                            int p = (rawImgData[y*imgPitch + x*bytesPerPixel + 1])*256 +
                                    rawImgData[y*imgPitch + x*bytesPerPixel];
                            ((byte*) dstData.Scan0.ToPointer())[y*bitmapPitch + x] = colorConvTab[p];
                        }
                    }
                }
            }
            finally
            {
                // Unlocking in finally keeps an exception from leaving the bitmap locked.
                if (dstData != null) bitmap.UnlockBits(dstData);
            }

            return bitmap;
        }

        public static unsafe Bitmap ConvertRawImg2Bitmap16Bpp(ImageInfo imgInfo, byte[] rawImgData)
        {
            // 8-bit sources are refused here. Use the 8 bpp conversion for them.
            if ((imgInfo.Bitdepth <= 8 || imgInfo.Bitdepth > 16))
                throw new ArgumentException("Source image bitdepth error (> 8 and <= 16)");
            if (imgInfo.Width == 0 || imgInfo.Height == 0)
                throw new ArgumentException("Source image is empty");

            var bitmap = new Bitmap((int) imgInfo.Width, (int) imgInfo.Height, PixelFormat.Format16bppGrayScale);

            BitmapData dstData = null;
            try
            {
                dstData = bitmap.LockBits(new Rectangle(0, 0, (int)imgInfo.Width, (int)imgInfo.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);

                int imgPitch = (int)(imgInfo.Width * imgInfo.BytesPerPixel);
                int bytePerPixel = (int)imgInfo.BytesPerPixel;
                int dstPitch = dstData.Stride;

                for (int y = 0; y < dstData.Height; y++)
                {
                    for (int x = 0; x < dstData.Width; x++)
                    {
                        ((byte*) dstData.Scan0.ToPointer())[y*dstPitch + x*2] = rawImgData[y*imgPitch + x*bytePerPixel];
                        ((byte*) dstData.Scan0.ToPointer())[y*dstPitch + x*2 + 1] = rawImgData[y*imgPitch + x*bytePerPixel + 1];
                    }
                }
            }
            finally
            {
                if (dstData != null) bitmap.UnlockBits(dstData);
            }

            return bitmap;
        }
    }
}
