/*
 * Converts raw camera bytes to an ImageSharp image. It first loads the bytes in the layout of the
 * given pixel type, then clones them into the requested TPixel format.
 */
using Raynova.Baselib.Enums.Optics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Raynova.Baselib.Extensions.Images;

/// <summary>
/// 图像裸数据与 ImageSharp 图像的转换
/// </summary>
public static class ImageSharpExtensions
{
    /// <summary>
    /// 按像素格式（Mono8、RGB/BGR Packed）读入裸数据，转换为 TPixel 像素的图像
    /// </summary>
    public static Image<TPixel> ToImage<TPixel>(this byte[] pixels, PixelType pixelType, int width, int height)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        Image source;
        // Only Mono8, RGB8 packed and BGR8 packed are accepted. Any other pixel type throws
        // NotSupportedException before any image is created.
        if (pixelType == PixelType.Mono8)
            source = Image.LoadPixelData<L8>(pixels, width, height);
        else if (pixelType == PixelType.Rgb8Packed)
            source = Image.LoadPixelData<Rgb24>(pixels, width, height);
        else if (pixelType == PixelType.Bgr8Packed)
            source = Image.LoadPixelData<Bgr24>(pixels, width, height);
        else
            throw new NotSupportedException($"不支持的像素格式: {pixelType}");

        // The intermediate image is disposed once the clone exists, so the caller owns only the
        // returned image and must dispose it.
        using (source)
        {
            return source.CloneAs<TPixel>();
        }
    }
}
