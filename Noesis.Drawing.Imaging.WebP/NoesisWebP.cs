/*
 * Declares the entry points of the native NoesisWebP library used for WebP decoding and encoding.
 * Callers query dimensions before Load so they can allocate a matching pixel buffer. Save hands
 * back a native buffer that must be released with FreeImage, and a zero return means success.
 */
using System.Runtime.InteropServices;

namespace Noesis.Drawing.Imaging.WebP
{
    internal static class NoesisWebP
    {
        [DllImport("NoesisWebP.dll", EntryPoint = "NoesisWebPGetDimensions")]
        public static extern int GetDimensions(out int oWidth, out int oHeight, System.IntPtr iWebPFileImage, System.Int32 iWebPFileImageSize);

        [DllImport("NoesisWebP.dll", EntryPoint = "NoesisWebPLoad")]
        public static extern int Load(System.IntPtr iBitmap, System.IntPtr iWebPFileImage, System.Int32 iWebPFileImageSize);

        [DllImport("NoesisWebP.dll", EntryPoint = "NoesisWebPSave")]
        public static extern int Save(out System.IntPtr oWebPFileImage, out System.Int32 oWebPFileImageSize, System.IntPtr iBitmap, int iWidth, int iHeight, int iQuality);

        [DllImport("NoesisWebP.dll", EntryPoint = "NoesisWebPFreeImage")]
        public static extern void FreeImage(System.IntPtr iWebPFileImage);
    }
}
