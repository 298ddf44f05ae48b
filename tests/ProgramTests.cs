/*
 * Runs the webpconvert program through its assembly entry point, capturing everything it prints,
 * against files in a fresh random temporary folder. The constructor creates that folder and
 * Dispose deletes it with its contents, so each test instance starts empty. Helpers write PNGs
 * filled with seeded random noise and make subfolders. Tests then check the printed messages and
 * decode the output files to compare image sizes or file lengths.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Noesis.Drawing.Imaging.WebP;
using Xunit;

namespace WebPConvert.Tests
{
    /// <summary>
    /// Runs webpconvert through its own entry point on files in a temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A random name gives each instance its own folder, so files left by one test never reach
        /// another.
        /// </summary>
        readonly String mDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Console.Out is swapped for a StringWriter and restored in finally, so one run's output
        /// cannot leak into the next run, even if the entry point throws.
        /// </summary>
        static String Run(params String[] iArgs)
        {
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // The entry point is static, so the target is null; the argument array is wrapped
                // because Main takes one String[] parameter.
                Assembly.Load("WebPConvert").EntryPoint.Invoke(null, new Object[] { iArgs });
            }
            finally
            {
                Console.SetOut(previous);
            }
            return (output.ToString());
        }

        String WriteNoisyPng(String iName, Int32 iWidth, Int32 iHeight)
        {
            String file = Path.Combine(mDir, iName);
            // Seed 1 makes the noise repeatable; noise resists compression, which lets the quality
            // test see size differences.
            Random random = new Random(1);
            using (Bitmap bitmap = new Bitmap(iWidth, iHeight))
            {
                for (Int32 x = 0; x < iWidth; x++)
                {
                    for (Int32 y = 0; y < iHeight; y++)
                    {
                        bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                    }
                }
                bitmap.Save(file, ImageFormat.Png);
            }
            return (file);
        }

        String MakeDir(String iName)
        {
            return (Directory.CreateDirectory(Path.Combine(mDir, iName)).FullName);
        }

        [Fact]
        public void ConvertsPngFilesToWebPIntoOutputDir()
        {
            WriteNoisyPng("a.png", 20, 10);
            WriteNoisyPng("b.png", 30, 15);
            String outputDir = MakeDir("out");

            // The wildcard is passed as one argument, so the program must expand it itself to
            // convert both a.png and b.png.
            String printed = Run("-output_dir", outputDir, Path.Combine(mDir, "*.png"));

            Assert.Contains("Converted " + Path.Combine(mDir, "a.png") + " to " + Path.Combine(outputDir, "a.webp"), printed);
            using (Bitmap a = WebPFormat.LoadFromFile(Path.Combine(outputDir, "a.webp")))
            using (Bitmap b = WebPFormat.LoadFromFile(Path.Combine(outputDir, "b.webp")))
            {
                Assert.Equal(new Size(20, 10), a.Size);
                Assert.Equal(new Size(30, 15), b.Size);
            }
        }

        [Fact]
        public void ConvertsWebPToPngWithFormatInAnyCase()
        {
            using (Bitmap source = new Bitmap(12, 7))
            {
                WebPFormat.SaveToFile(Path.Combine(mDir, "a.webp"), source);
            }
            String outputDir = MakeDir("out");

            // Upper-case "PNG" checks that the format name is matched in any case.
            String printed = Run("-format", "PNG", "-output_dir", outputDir, Path.Combine(mDir, "*.webp"));

            Assert.Contains("Converted ", printed);
            using (Image png = Image.FromFile(Path.Combine(outputDir, "a.png")))
            {
                Assert.Equal(ImageFormat.Png, png.RawFormat);
                Assert.Equal(new Size(12, 7), png.Size);
            }
        }

        [Fact]
        public void QualityReachesTheEncoder()
        {
            String source = WriteNoisyPng("noisy.png", 64, 64);
            String low = MakeDir("low");
            String high = MakeDir("high");

            Run("-quality", "5", "-output_dir", low, source);
            Run("-quality", "100", "-output_dir", high, source);

            using (Bitmap lowImage = WebPFormat.LoadFromFile(Path.Combine(low, "noisy.webp")))
            using (Bitmap highImage = WebPFormat.LoadFromFile(Path.Combine(high, "noisy.webp")))
            {
                Assert.Equal(new Size(64, 64), lowImage.Size);
                Assert.Equal(new Size(64, 64), highImage.Size);
            }
            // Both runs encode the same 64x64 noise, so only the quality setting differs; quality
            // 5 must give the smaller file.
            Assert.True(new FileInfo(Path.Combine(low, "noisy.webp")).Length < new FileInfo(Path.Combine(high, "noisy.webp")).Length);
        }

        [Fact]
        public void ChecksAndMessages()
        {
            String source = WriteNoisyPng("a.png", 4, 4);

            // With no arguments the program prints its usage text.
            Assert.StartsWith("Usage: webpconvert ", Run());
            Assert.Equal("Specified output format not supported", Run("-format", "tiff", source).Trim());
            Assert.Equal("Invalid quality argument supplied", Run("-quality", "0", source).Trim());
            Assert.Equal("Invalid quality argument supplied", Run("-quality", "101", source).Trim());
            // The option comes last, so there is no value after it.
            Assert.Equal("Argument value for option -quality was ommitted", Run(source, "-quality").Trim());
            Assert.Equal("No files convert", Run(Path.Combine(mDir, "*.gif")).Trim());
            // The output folder does not exist, so writing fails and the message names the source
            // file.
            Assert.Equal("Conversion failed: " + source, Run("-output_dir", Path.Combine(mDir, "missing"), source).Trim());
        }
    }
}
