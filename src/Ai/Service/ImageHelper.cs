/*
 * Turns a raw pixel buffer into a PNG file through OpenCV. SaveRawToPng checks the buffer and the
 * size, copies the bytes into a Mat, swaps RGB to BGR for Rgb8Packed, and writes the file.
 * SaveRawToPngAsync runs the same work on the thread pool and returns at once. Any exception then
 * goes to the callback.
 */
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Utils;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ObveTor.Core.Ai.Service;

public class ImageHelper
{
    /// <summary>
    /// Throws on empty data, on a non-positive size, or on a length mismatch. Nothing is written in
    /// those cases.
    /// </summary>
    public static void SaveRawToPng(byte[] rawBytes, int width, int height, PixelType pixelType, string savePath)
    {
        if (rawBytes == null || rawBytes.Length == 0)
            throw new ArgumentException("图像裸数据为空");
        if (width <= 0 || height <= 0)
            throw new ArgumentException($"非法图像尺寸 w={width},h={height}");

        // 查表获取 OpenCV 映射类型 + 通道数
        var (channel, matType) = pixelType.GetMatInfo();

        // 校验数据长度：w * h * 字节数
        var expectSize = width * height * pixelType.BytesPerPixel;
        // For example, a 1920×1080 image with 3 bytes per pixel must be exactly 6,220,800 bytes.
        // One byte more or less throws.
        if (rawBytes.Length != expectSize)
            throw new InvalidDataException($"图像buffer长度不匹配，实际:{rawBytes.Length}，预期:{expectSize}");

        // 创建Mat：注意 OpenCV Mat构造 行数(高) × 列数(宽)
        using var mat = new Mat(height, width, matType);
        // 拷贝数据到Mat
        Marshal.Copy(rawBytes, 0, mat.Data, rawBytes.Length);
        // OpenCV 按 BGR 写出三通道图像
        if (pixelType == PixelType.Rgb8Packed)
            Cv2.CvtColor(mat, mat, ColorConversionCodes.RGB2BGR);

        // 直接写出PNG；目录不存在或不可写时 ImWrite 返回 false
        if (!Cv2.ImWrite(savePath, mat))
            throw new IOException($"PNG写入失败: {savePath}");
    }

    public static void SaveRawToPngAsync(byte[] rawBytes, int width, int height, PixelType pixelType, string savePath,
        Action<Exception>? onError = null)
    {
        // The task is not returned, so callers cannot await it. When onError is null, the
        // exception is caught and not reported anywhere.
        Task.Run(() =>
        {
            try
            {
                SaveRawToPng(rawBytes, width, height, pixelType, savePath);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        });
    }
}
