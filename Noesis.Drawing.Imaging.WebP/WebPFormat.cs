/*
 * Converts WebP bytes to and from GDI+ 32bpp ARGB bitmaps through the native calls. Decoding pins
 * the input array, reads the dimensions, and allocates and locks a bitmap of that size so native
 * code can write pixels straight into its buffer. Stream and file loading first read everything
 * into one array. Encoding locks the bitmap read-only, copies the native output into a managed
 * array and frees the native buffer. A nonzero native result becomes an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

namespace Noesis.Drawing.Imaging.WebP
{
    public class WebPFormat
    {
        public static Bitmap Load(byte[] iFileImage)
        {
            // Pinning keeps the array at a fixed address while native code reads it across both
            // calls.
            GCHandle image_handle = GCHandle.Alloc(iFileImage, GCHandleType.Pinned);
            BitmapData bits_data = null;
            Bitmap bits = null;
            Boolean loaded = false;
            try
            {
                int width, height;
                int result = NoesisWebP.GetDimensions(
                    out width, out height, image_handle.AddrOfPinnedObject(), iFileImage.Length);
                if (result != 0)
                {
                    throw new Exception("Invalid WebP image.");
                }

                // The size comes from the image header, so Load can fill Scan0 directly without
                // resizing.
                bits = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                bits_data = bits.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                result = NoesisWebP.Load(bits_data.Scan0, image_handle.AddrOfPinnedObject(), iFileImage.Length);
                if (result != 0)
                {
                    throw new Exception("Invalid WebP image.");
                }

                // This flag tells the finally block to keep the returned bitmap; on any exception
                // the bitmap is disposed instead.
                loaded = true;
                return bits;
            }
            finally
            {
                // The bitmap is unlocked on every path and disposed on failure; a null or zero-length
                // array fails at Alloc or length use before the try.
                if (bits != null && bits_data != null)
                {
                    bits.UnlockBits(bits_data);
                }

                if (bits != null && !loaded)
                {
                    bits.Dispose();
                }

                image_handle.Free();
            }
        }

        public static Bitmap LoadFromStream(Stream iStream)
        {
            MemoryStream memoryStream = new MemoryStream();
            byte[] buffer = new byte[65536];

            while (true)
            {
                // Reads in 64 KiB chunks until Read returns zero, which marks the end of the
                // stream.
                int read = iStream.Read(buffer, 0, buffer.Length);

                if (read <= 0)
                {
                    break;
                }

                memoryStream.Write(buffer, 0, read);
            }

            // ToArray yields exactly the bytes written, so the length passed to native code
            // matches the data.
            return WebPFormat.Load(memoryStream.ToArray());
        }

        public static Bitmap LoadFromFile(string iFilename)
        {
            using (Stream s = new FileStream(iFilename, FileMode.Open, FileAccess.Read))
            {
                return WebPFormat.LoadFromStream(s);
            }
        }

        public static byte[] Save(Bitmap iImage, int iQuality = 20)
        {
            IntPtr image;
            int size;

            // Requesting Format32bppArgb lets GDI+ hand the encoder 32-bit ARGB pixels whatever
            // the bitmap's own format is.
            BitmapData data = iImage.LockBits(
                new Rectangle(0, 0, iImage.Width, iImage.Height), 
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            int result;
            try
            {
                result = NoesisWebP.Save(out image, out size, data.Scan0, iImage.Width, iImage.Height, iQuality);
            }
            finally
            {
                // Unlocking happens before the result check, so the bitmap is released even when
                // encoding fails.
                iImage.UnlockBits(data);
            }
            if (result != 0)
            {
                throw new Exception("Unable to encode WebP image");
            }

            // The native buffer is copied into managed memory and then freed.
            byte[] array = new byte[size];
            Marshal.Copy(image, array, 0, size);
            NoesisWebP.FreeImage(image);
            return array;
        }

        public static void SaveToStream(Stream iStream, Bitmap iImage, int iQuality = 20)
        {
            byte[] array = WebPFormat.Save(iImage, iQuality);
            // Writes at the stream's current position and leaves the stream open.
            iStream.Write(array, 0, array.Length);
        }

        public static void SaveToFile(string iFilename, Bitmap iImage, int iQuality = 20)
        {
            // FileMode.Create overwrites any existing file.
            using (Stream s = new FileStream(iFilename, FileMode.Create, FileAccess.Write))
            {
                WebPFormat.SaveToStream(s, iImage, iQuality);
                s.Close();
            }
        }
    }
}
