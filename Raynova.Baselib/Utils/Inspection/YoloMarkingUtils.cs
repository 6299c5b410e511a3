/*
 * Draws YOLO detections onto an RGB copy of a camera frame. The frame is converted with OpenCV,
 * each box is outlined and labelled, and the pixels are copied into a new ImageSharp image. The
 * caller's byte array is only read.
 */
using Compunet.YoloSharp.Data;
using OpenCvSharp;
using Raynova.Baselib.Enums.Optics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Runtime.InteropServices;

namespace Raynova.Baselib.Utils.Inspection;

/// <summary>
/// YOLO 检测结果标注工具
/// </summary>
public static class YoloMarkingUtils
{
    /// <summary>
    /// 在图像的 RGB 副本上画出每个检测框及其名称（红色），原始数据不变。
    /// </summary>
    /// <param name="image">原始像素数据（Mono8、RGB8/BGR8/BGRA8 Packed）</param>
    /// <param name="pixelType">像素格式</param>
    /// <param name="width">宽</param>
    /// <param name="height">高</param>
    /// <param name="result">检测结果</param>
    /// <returns>标注后的 RGB 图像</returns>
    public static Image<Rgb24> MarkDetections(byte[] image, PixelType pixelType, int width, int height,
        YoloResult<Detection> result)
    {
        // Each supported format maps to its OpenCV Mat type and the conversion needed to reach
        // RGB. Mono8 is expanded to three channels so a colored box can be drawn. RGB needs no
        // conversion, so null means a plain copy.
        var (matType, conversion) = pixelType.Code switch
        {
            "PixelType_Gvsp_Mono8" => (MatType.CV_8UC1, ColorConversionCodes.GRAY2RGB),
            "PixelType_Gvsp_RGB8_Packed" => (MatType.CV_8UC3, (ColorConversionCodes?)null),
            "PixelType_Gvsp_BGR8_Packed" => (MatType.CV_8UC3, ColorConversionCodes.BGR2RGB),
            "PixelType_Gvsp_BGRA8_Packed" => (MatType.CV_8UC4, ColorConversionCodes.BGRA2RGB),
            _ => throw new NotSupportedException($"不支持标注的像素格式: {pixelType.Code}")
        };

        using var src = Mat.FromPixelData(height, width, matType, image);
        using var rgb = new Mat();
        if (conversion == null)
            src.CopyTo(rgb);
        else
            Cv2.CvtColor(src, rgb, conversion.Value);

        // OpenCV colors follow the channel order of the Mat, and this Mat holds RGB, so (255, 0,
        // 0) draws red.
        var color = new Scalar(255, 0, 0);
        foreach (var detection in result)
        {
            var b = detection.Bounds;
            Cv2.Rectangle(rgb, new Rect(b.X, b.Y, b.Width, b.Height), color, 2);
            // 名称写在框的左上角上方，贴顶时写在框内
            var textY = b.Y > 20 ? b.Y - 6 : b.Y + 20;
            Cv2.PutText(rgb, detection.Name.Name, new OpenCvSharp.Point(b.X, textY), HersheyFonts.HersheySimplex, 0.6, color, 2);
        }

        var pixels = new byte[width * height * 3];
        // The copy assumes tightly packed 3-byte rows of width × height pixels, which is the
        // layout of the rgb Mat.
        Marshal.Copy(rgb.Data, pixels, 0, pixels.Length);
        // LoadPixelData copies the bytes into a new image, so the returned image no longer depends
        // on the Mats disposed on return.
        return SixLabors.ImageSharp.Image.LoadPixelData<Rgb24>(pixels, width, height);
    }
}
