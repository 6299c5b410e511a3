using System.Runtime.InteropServices;
using OpenCvSharp;
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Extensions.Images;

/// <summary>
/// 图像裸数据与 OpenCV Mat 的转换
/// </summary>
public static class MatExtensions
{
    /// <summary>
    /// 将图像裸数据复制为 Mat（高 × 宽，类型按像素格式）
    /// </summary>
    public static Mat ToMat(this byte[] pixels, PixelType pixelType, int width, int height)
    {
        var (_, matType) = pixelType.GetMatInfo();
        var mat = new Mat(height, width, matType);
        // 数据不足一整帧时 Marshal.Copy 抛出异常
        Marshal.Copy(pixels, 0, mat.Data, (int)(mat.Total() * mat.ElemSize()));
        return mat;
    }
}
