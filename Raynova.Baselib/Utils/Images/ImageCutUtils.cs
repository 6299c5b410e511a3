/*
 * Crops a square around a point from a packed image buffer, keeping only the pixels of the
 * inscribed circle. It copies one contiguous span per output row and leaves every other byte at
 * zero.
 */
using Raynova.Baselib.Enums.Optics;
using SixLabors.ImageSharp;

namespace Raynova.Baselib.Utils.Images;

/// <summary>
/// 图像裁剪工具
/// </summary>
public static class ImageCutUtils
{
    /// <summary>
    /// 以 center 为中心裁出 size×size 的正方形，只保留内切圆内的像素，圆外与原图外的部分为黑色。
    /// 适用于每像素整字节的紧凑格式（Mono8、RGB/BGR Packed）。
    /// </summary>
    /// <param name="image">原图数据</param>
    /// <param name="pixelType">像素格式</param>
    /// <param name="width">原图宽</param>
    /// <param name="height">原图高</param>
    /// <param name="center">圆心（原图坐标）</param>
    /// <param name="size">圆的直径，即输出图的边长</param>
    /// <returns>size×size 的图像数据，像素格式与原图相同</returns>
    public static byte[] CropCircle(byte[] image, PixelType pixelType, int width, int height, Point center, int size)
    {
        var bpp = pixelType.BytesPerPixel;
        // A new array is zero-filled, so bytes that are never copied come out black.
        var result = new byte[size * size * bpp];
        // Integer halving puts the circle's left edge at center.X - size/2, so an odd size keeps
        // the extra column on the right.
        var left = center.X - size / 2;
        var top = center.Y - size / 2;
        var r = size / 2.0;

        for (var y = 0; y < size; y++)
        {
            var sy = top + y;
            if (sy < 0 || sy >= height)
                continue;

            // 以像素中心判断是否在圆内：本行圆内的列为 [x0, x1]
            var dy = y + 0.5 - r;
            var half = Math.Sqrt(Math.Max(0, r * r - dy * dy));
            // Example for size 4 (r 2): row 0 has dy -1.5 and half 1.32, so columns 1 to 2 are
            // kept. Row 1 has half 1.94, so columns 0 to 3 are kept. The second bounds clip the
            // span to the source image's columns.
            var x0 = Math.Max((int)Math.Ceiling(r - half - 0.5), Math.Max(0, -left));
            var x1 = Math.Min((int)Math.Floor(r + half - 0.5), Math.Min(size - 1, width - 1 - left));
            if (x1 < x0)
                continue;

            // Because x0 and x1 are clamped to the source width, the span stays within one source
            // row.
            Buffer.BlockCopy(image, (sy * width + left + x0) * bpp, result, (y * size + x0) * bpp, (x1 - x0 + 1) * bpp);
        }

        return result;
    }
}
