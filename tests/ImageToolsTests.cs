/*
 * Checks ImageTools against small hand-built images whose results can be worked out by hand. It
 * covers histogram sizes and counts for 8- and 12-bit data, the mean, and min and max with and
 * without a percentage cut-off. It also covers window mapping into an 8-bit indexed bitmap and the
 * argument checks. Pixel buffers are raw bytes: one byte per pixel at 8 bits, and two
 * little-endian bytes per pixel above 8 bits. Two shared fields hold a ten-pixel 8-bit row that
 * several tests reuse.
 */
using System;
using System.Drawing;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Client.Helper;
using Xunit;

namespace Tests
{
    public class ImageToolsTests
    {
        private static readonly ImageInfo Gray8 = new ImageInfo(10, 1, 8, 0);
        /// <summary>
        /// One pixel at 0, eight at 5 and one at 200, so each extreme is a single outlier among ten
        /// pixels.
        /// </summary>
        private static readonly byte[] Pixels8 = { 0, 5, 5, 5, 5, 5, 5, 5, 5, 200 };

        [Fact]
        public void HistogramCountsEightBitAndLittleEndianSixteenBitPixels()
        {
            var histo8 = ImageTools.CreateHistogram(Gray8, Pixels8);
            Assert.Equal(256, histo8.Length);
            Assert.Equal(new[] { 1, 8, 1 }, new[] { histo8[0], histo8[5], histo8[200] });

            // Three 12-bit pixels are read low byte first: 0x34,0x02 gives 0x234 twice, and
            // 0xFF,0x0F gives 0xFFF, the largest 12-bit value. The table has 4096 entries, one per
            // possible value.
            var histo12 = ImageTools.CreateHistogram(new ImageInfo(3, 1, 12, 0), new byte[] { 0x34, 0x02, 0xFF, 0x0F, 0x34, 0x02 });
            Assert.Equal(4096, histo12.Length);
            Assert.Equal(2, histo12[0x234]);
            Assert.Equal(1, histo12[0xFFF]);
        }

        [Fact]
        public void MeanIsTheAverageOfThePixels()
        {
            // (10 + 20 + 10 + 20) / 4 = 15.
            Assert.Equal(15.0, ImageTools.GetMeanPixValue(new ImageInfo(2, 2, 8, 0), new byte[] { 10, 20, 10, 20 }));
        }

        [Fact]
        public void MinMaxWithoutAndWithCutOff()
        {
            ushort min, max;
            ImageTools.GetMinMaxPixValue(Gray8, Pixels8, out min, out max);
            Assert.Equal(new ushort[] { 0, 200 }, new[] { min, max });
            // A cut-off of 0 percent gives the same result as leaving the argument out.
            ImageTools.GetMinMaxPixValue(Gray8, Pixels8, out min, out max, 0);
            Assert.Equal(new ushort[] { 0, 200 }, new[] { min, max });
            // 15% of 10 pixels cuts off the single darkest and brightest pixels.
            ImageTools.GetMinMaxPixValue(Gray8, Pixels8, out min, out max, 15);
            Assert.Equal(new ushort[] { 5, 5 }, new[] { min, max });
        }

        [Fact]
        public void MoreThan65535PixelsOfOneValueAreCounted()
        {
            var info = new ImageInfo(400, 200, 8, 5);
            // The 70000 pixels of value 10 exceed 65535, so a count kept in 16 bits would wrap.
            // The mean is (70000 × 10 + 10000 × 200) / 80000 = 2700000 / 80000 = 33.75.
            var data = new byte[80000];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte) (i < 70000 ? 10 : 200);
            Assert.Equal(33.75, ImageTools.GetMeanPixValue(info, data));
            ushort min, max;
            // 20 percent of 80000 is 16000 pixels per end. All 10000 pixels of 200 fall inside the
            // brightest 16000, so only the value 10 remains for both min and max.
            ImageTools.GetMinMaxPixValue(info, data, out min, out max, 20);
            Assert.Equal(new ushort[] { 10, 10 }, new[] { min, max });

            var data16 = new byte[160000];
            for (int i = 0; i < data16.Length; i += 2)
            {
                data16[i] = 0x40;
                data16[i + 1] = 0x9C; // 40000
            }
            // 80000 × 40000 = 3.2 billion, which is beyond the Int32 range, so the sum has to be
            // kept in a wider type for the mean to come out as 40000.
            Assert.Equal(40000.0, ImageTools.GetMeanPixValue(new ImageInfo(400, 200, 16, 5), data16));
        }

        [Fact]
        public void EightBitConversionMapsTheWindowOntoAGrayPalette()
        {
            var info = new ImageInfo(4, 1, 12, 0);
            var data = new byte[] { 0xE8, 0x03, 0xDC, 0x05, 0xD0, 0x07, 0x00, 0x00 }; // 1000, 1500, 2000, 0
            // With the window 1000 to 2000, 1000 maps to 0, 1500 to about (500 / 1000) × 255 =
            // 128, and 2000 to 255. The value 0, below the window, is held at 0.
            using (var bitmap = ImageTools.ConvertRawImg2Bitmap8Bpp(info, data, 1000, 2000))
            {
                Assert.Equal(System.Drawing.Imaging.PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
                Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), bitmap.Palette.Entries[128].ToArgb());
                Assert.Equal(new byte[] { 0, 128, 255, 0 }, new[] { bitmap.GetPixel(0, 0).R, bitmap.GetPixel(1, 0).R, bitmap.GetPixel(2, 0).R, bitmap.GetPixel(3, 0).R });
            }
            // Without a window, 8-bit values come through unchanged.
            using (var bitmap = ImageTools.ConvertRawImg2Bitmap8Bpp(Gray8, Pixels8))
                Assert.Equal(new byte[] { 0, 5, 200 }, new[] { bitmap.GetPixel(0, 0).G, bitmap.GetPixel(1, 0).G, bitmap.GetPixel(9, 0).G });
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            var empty = new ImageInfo(0, 1, 12, 0);
            ushort min, max;
            // Bit depths of 7 and 17 are refused, and cut-offs of 100 and -1 are out of range.
            Assert.Throws<ArgumentException>(() => ImageTools.CreateHistogram(new ImageInfo(1, 1, 7, 0), new byte[1]));
            Assert.Throws<ArgumentException>(() => ImageTools.CreateHistogram(new ImageInfo(1, 1, 17, 0), new byte[4]));
            Assert.Throws<ArgumentException>(() => ImageTools.GetMeanPixValue(empty, new byte[0]));
            Assert.Throws<ArgumentOutOfRangeException>(() => ImageTools.GetMinMaxPixValue(Gray8, Pixels8, out min, out max, 100));
            Assert.Throws<ArgumentOutOfRangeException>(() => ImageTools.GetMinMaxPixValue(Gray8, Pixels8, out min, out max, -1));
            // A window whose two bounds are equal is refused, as is an image of zero width.
            Assert.Throws<ArgumentException>(() => ImageTools.ConvertRawImg2Bitmap8Bpp(Gray8, Pixels8, 5, 5));
            Assert.Throws<ArgumentException>(() => ImageTools.ConvertRawImg2Bitmap8Bpp(empty, new byte[0], 0, 1));
            // Only the 16 bpp conversion's checks can run here: libgdiplus has no 16-bit gray bitmaps.
            Assert.Throws<ArgumentException>(() => ImageTools.ConvertRawImg2Bitmap16Bpp(Gray8, Pixels8));
            Assert.Throws<ArgumentException>(() => ImageTools.ConvertRawImg2Bitmap16Bpp(new ImageInfo(1, 1, 17, 0), new byte[4]));
            Assert.Throws<ArgumentException>(() => ImageTools.ConvertRawImg2Bitmap16Bpp(empty, new byte[0]));
        }
    }
}
