/* Stand-in for the native codec NoesisWebP.dll, which is not in the project: the four entry
 * points that NoesisWebP.cs imports, handing the work to libwebp. 0 is success. The bitmap is
 * 32bpp ARGB memory as LockBits hands it over: bytes B, G, R, A, stride width * 4. */
#include <stdint.h>
#include <webp/decode.h>
#include <webp/encode.h>

int NoesisWebPGetDimensions(int* oWidth, int* oHeight, const uint8_t* iWebPFileImage, int32_t iWebPFileImageSize)
{
    return WebPGetInfo(iWebPFileImage, (size_t)iWebPFileImageSize, oWidth, oHeight) ? 0 : 1;
}

int NoesisWebPLoad(uint8_t* iBitmap, const uint8_t* iWebPFileImage, int32_t iWebPFileImageSize)
{
    int width, height;
    if (!WebPGetInfo(iWebPFileImage, (size_t)iWebPFileImageSize, &width, &height))
    {
        return 1;
    }
    return WebPDecodeBGRAInto(iWebPFileImage, (size_t)iWebPFileImageSize, iBitmap,
                              (size_t)width * height * 4, width * 4) ? 0 : 1;
}

/* On success *oWebPFileImage belongs to this library until NoesisWebPFreeImage. */
int NoesisWebPSave(uint8_t** oWebPFileImage, int32_t* oWebPFileImageSize, const uint8_t* iBitmap, int iWidth, int iHeight, int iQuality)
{
    size_t size = WebPEncodeBGRA(iBitmap, iWidth, iHeight, iWidth * 4, (float)iQuality, oWebPFileImage);
    *oWebPFileImageSize = (int32_t)size;
    return size > 0 ? 0 : 1;
}

void NoesisWebPFreeImage(uint8_t* iWebPFileImage)
{
    WebPFree(iWebPFileImage);
}
