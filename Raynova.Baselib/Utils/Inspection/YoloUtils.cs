using Raynova.Baselib.Model.Inspect;

namespace Raynova.Baselib.Utils.Inspection;

/// <summary>
/// YOLO 推理的通用工具
/// </summary>
public static class YoloUtils
{
    /// <summary>
    /// 输出从 [特征, 锚点] 转为 [锚点, 特征]，使每个锚点的特征连续存放
    /// </summary>
    public static float[] TransposeToAnchorMajor(float[] output, int numFeatures, int numAnchors)
    {
        var result = new float[numFeatures * numAnchors];
        for (var f = 0; f < numFeatures; f++)
        {
            var row = f * numAnchors;
            for (var a = 0; a < numAnchors; a++)
                result[a * numFeatures + f] = output[row + a];
        }

        return result;
    }

    /// <summary>
    /// 预热用的 Mono8 图像：width×height 的灰度 114（letterbox 的填充值）
    /// </summary>
    public static byte[] CreateDummyImageData(int width, int height)
    {
        var image = new byte[width * height];
        Array.Fill(image, (byte)114);
        return image;
    }

    /// <summary>
    /// 正方形模型输入的缩放比例与左、上填充，与 LetterboxInfo 一致
    /// </summary>
    public static (float Scale, int PadLeft, int PadTop) CalculateScaleAndPadding(int width, int height,
        int modelInputSize, bool keepAspectRatio)
    {
        var letterbox = LetterboxInfo.Calculate(width, height, modelInputSize, keepAspectRatio);
        return (letterbox.Scale, letterbox.PadLeft, letterbox.PadTop);
    }
}
