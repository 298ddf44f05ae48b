/*
 * Round-trips a striped bitmap through WebPFormat's file save and load, checking size, colours and
 * opacity. It also checks that Load rejects bytes that only look like a WebP header, with a plain
 * Exception and a fixed message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Noesis.Drawing.Imaging.WebP;
using Xunit;

namespace WebPConvert.Tests
{
    public class WebPFormatTests
    {
        [Fact]
        public void SaveToFileThenLoadFromFileKeepsSizeAndColours()
        {
            Color[] colours = { Color.Red, Color.Lime, Color.Blue, Color.White };
            String file = Path.GetTempFileName();
            using (Bitmap source = new Bitmap(32, 16))
            {
                for (Int32 x = 0; x < 32; x++)
                {
                    for (Int32 y = 0; y < 16; y++)
                    {
                        // x / 8 gives four 8-pixel-wide stripes; for example x 0 to 7 is red and x
                        // 24 to 31 is white.
                        source.SetPixel(x, y, colours[x / 8]);
                    }
                }
                WebPFormat.SaveToFile(file, source);
            }

            using (Bitmap loaded = WebPFormat.LoadFromFile(file))
            {
                Assert.Equal(new Size(32, 16), loaded.Size);
                for (Int32 c = 0; c < colours.Length; c++)
                {
                    // Samples each stripe's centre (x = 4, 12, 20, 28 at y = 8), away from edges
                    // where neighbouring colours can blend; a tolerance of 40 per channel allows
                    // for encoding drift.
                    Color pixel = loaded.GetPixel(c * 8 + 4, 8);
                    Assert.InRange(pixel.R, colours[c].R - 40, colours[c].R + 40);
                    Assert.InRange(pixel.G, colours[c].G - 40, colours[c].G + 40);
                    Assert.InRange(pixel.B, colours[c].B - 40, colours[c].B + 40);
                    Assert.Equal(255, pixel.A);
                }
            }
            File.Delete(file);
        }

        [Fact]
        public void LoadOfBytesThatAreNotWebPThrows()
        {
            // Assert.Throws requires the exact Exception type, not a subclass.
            Exception e = Assert.Throws<Exception>(() => WebPFormat.Load(Encoding.ASCII.GetBytes("RIFF....WEBPVP8 not an image")));
            Assert.Equal("Invalid WebP image.", e.Message);
        }
    }
}
