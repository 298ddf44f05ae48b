/*
 * Converts image files between WebP and the System.Drawing formats from the command line. Main
 * reads the -format, -output_dir and -quality options through GetArg, takes every other argument
 * as a file pattern through GetFileArgs, expands the patterns into a file list and hands each file
 * to Convert. Convert picks the loader from the source extension and the writer from the
 * ImageFormat, where null means the WebP encoder. Any error, from option parsing to a failed
 * conversion, ends as one printed message in Main.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Noesis.Drawing.Imaging.WebP;

namespace WebPConvert
{

    static class Program
    {
        static readonly String sFormatOption = "-format";
        static readonly String sOutputDirOption = "-output_dir";
        static readonly String sQualityOption = "-quality";

        /// <summary>
        /// Maps the lower-cased -format value to a System.Drawing format; "webp" maps to null,
        /// which Convert takes as the cue to use the WebP encoder. A name not in the table makes
        /// Main stop with an error.
        /// </summary>
        static readonly Dictionary<String, ImageFormat> sFormats = new Dictionary<String, ImageFormat>()
        {
            { "bmp", ImageFormat.Bmp },
            { "gif", ImageFormat.Gif },
            { "jpg", ImageFormat.Jpeg },
            { "png", ImageFormat.Png },
            { "webp", null }
        };

        /// <summary>
        /// Returns the word after the first occurrence of the option, or null if the option is
        /// absent, so callers supply defaults with ??. A value that starts with "-", such as "-5",
        /// counts as omitted and throws.
        /// </summary>
        static String GetArg(String[] iArgs, String iArg)
        {
            for (int a = 0; a < iArgs.Length; a++)
            {
                if (iArgs[a] == iArg)
                {
                    if (a + 1 >= iArgs.Length || iArgs[a + 1].StartsWith("-"))
                    {
                        throw (new Exception("Argument value for option " + iArg + " was ommitted"));
                    }

                    return (iArgs[a + 1]);
                }
            }

            return (null);
        }

        static String[] GetFileArgs(String[] iArgs)
        {
            List<String> result = new List<String>();
            
            for (int a = 0; a < iArgs.Length; a++)
            {
                // Every dash argument, known or not, is taken to carry a value, so it and the word
                // after it are skipped; for example "-quality 90 a.png" yields only "a.png".
                if (iArgs[a].StartsWith("-"))
                {
                    a++;
                    continue;
                }

                result.Add(iArgs[a]);
            }

            return (result.ToArray());
        }

        /// <summary>
        /// Returns false rather than throwing: every exception from loading or saving is swallowed,
        /// so Main learns only that the file failed, not why.
        /// </summary>
        static Boolean Convert(String iDestinationFilename, ImageFormat iFormat, Int32 iQuality, String iSourceFilename)
        {
            Boolean result = false;
           
            try
            {
                // The extension is compared in any case. A ".webp" extension takes the WebP
                // loader; every other file goes through Image.FromFile.
                if (Path.GetExtension(iSourceFilename).ToLower() == ".webp")
                {
                    using (var bitmap = WebPFormat.LoadFromFile(iSourceFilename))
                    {
                        if (iFormat != null)
                        {
                            bitmap.Save(iDestinationFilename, iFormat);
                        }
                        else
                        {
                            WebPFormat.SaveToFile(iDestinationFilename, bitmap, iQuality);
                        }
                    }

                }
                else
                {
                    using (Image sourceImage = Image.FromFile(iSourceFilename))
                    {
                        using (Bitmap bitmap = new Bitmap(sourceImage))
                        {
                            // The WebP encoder is given the Bitmap copy, while the other formats
                            // are saved straight from the loaded image.
                            if (iFormat != null)
                            {
                                sourceImage.Save(iDestinationFilename, iFormat);
                            }
                            else
                            {
                                WebPFormat.SaveToFile(iDestinationFilename, bitmap, iQuality);
                            }
                        }
                    }
                }

                result = true;
            }
            catch (Exception)
            {
            }

            return (result);
        }

        static void Main(String[] args)
        {
            try
            {
                // Defaults are WebP output, the current directory and quality 80.
                String fileType = GetArg(args, sFormatOption) ?? "webp";
                String outputDir = GetArg(args, sOutputDirOption) ?? "." + Path.DirectorySeparatorChar;
                String qualityStr = GetArg(args, sQualityOption) ?? "80";

                String[] sourceFiles = GetFileArgs(args);

                List<String> fileList = new List<String>();

                // The directory is normalised to end in the platform's separator, because the output
                // path is built by plain concatenation. For example, on Windows "out/x" becomes "out\x\".
                outputDir = outputDir.Replace('/', Path.DirectorySeparatorChar);
                if (!outputDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    outputDir += Path.DirectorySeparatorChar;
                }

                fileType = fileType.ToLower();

                ImageFormat format;

                if (sFormats.TryGetValue(fileType, out format) == false)
                {
                    throw (new Exception("Specified output format not supported"));
                }

                // A non-numeric quality makes Int32.Parse throw, and the outer catch prints it
                // like the checks below. These checks run before the usage test, so a bad option
                // is reported even when no files are given.
                Int32 quality = Int32.Parse(qualityStr);

                if (quality < 1 || quality > 100)
                {
                    throw (new Exception("Invalid quality argument supplied"));
                }

                if (sourceFiles.Length < 1)
                {
                    Console.WriteLine("Usage: webpconvert [-format <target format>] [-output_dir <target directory>] [-quality <webp quality>] <filename patterns>");
                    return;
                }

                foreach (String filePattern in sourceFiles)
                {
                    // A pattern with no directory separator is searched in the current directory.
                    // Wildcards are allowed only in the file name part.
                    String path = filePattern.IndexOfAny(new Char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0 ? Path.GetDirectoryName(filePattern) : "." + Path.DirectorySeparatorChar;
                    String filename = Path.GetFileName(filePattern);
                    String[] list = Directory.GetFiles(path, filename);

                    foreach (String file in list)
                    {
                        fileList.Add(file);
                    }
                }

                if (fileList.Count > 0)
                {
                    for (int a = 0; a < fileList.Count; a++)
                    {
                        String file = fileList[a];
                        // Only the base name is kept, so "img/a.png" with the default format is
                        // written as "a.webp" under the output directory.
                        String newFile = Path.GetFileNameWithoutExtension(file) + "." + fileType;
                        if (Convert(outputDir + newFile, format, quality, file))
                        {
                            Console.WriteLine("Converted " + file + " to " + outputDir + newFile);
                        }
                        else
                        {
                            // Throwing here ends the loop, so files after the first failure are
                            // not tried; files already converted stay on disk.
                            throw (new Exception("Conversion failed: " + file));
                        }
                    }
                }
                else
                {
                    throw (new Exception("No files convert"));
                }
            }
            catch (Exception e)
            {
                // Only the message is printed; Main then returns normally.
                Console.WriteLine(e.Message);
            }
        }
    }
}
