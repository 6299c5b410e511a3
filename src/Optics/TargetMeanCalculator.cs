/*
 * Produces the reference gray level that the exposure scan aims at. CalculateAsync discards warmup
 * frames from the image source, takes the mean of a centred square ROI in each captured frame, and
 * averages those means. Two helpers also compute a mean over a buffer read as a whole roi-sized
 * square and a histogram-based ideal gray estimate.
 */
using OpenCvSharp;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Utils.Optics;

namespace ObveTor.Core.Optics;

/// <summary>
/// 目标灰度值计算器
/// 采集多帧图像计算平均目标灰度值
/// 在曝光时间改变后，需预热若干帧以等待图像稳定
/// </summary>
public class TargetMeanCalculator
{
    private IImageSource _imageSource;

    public TargetMeanCalculator(IImageSource imageSource)
    {
        _imageSource = imageSource;
    }

    /// <summary>
    /// 计算目标灰度值（通过多帧采集取平均）
    /// 曝光时间改变后需要预热 warmupFrames 帧以等待图像稳定，然后采集 sampleCount 帧取平均
    /// </summary>
    /// <param name="roiSize">ROI区域大小（像素单位）</param>
    /// <param name="sampleCount">平均采集次数，默认10</param>
    /// <param name="warmupFrames">采集前预热帧数，默认2，用于丢弃曝光改变后的不稳定图像</param>
    /// <returns>目标灰度值</returns>
    public async Task<double> CalculateAsync(int roiSize, int sampleCount = 10, int warmupFrames = 2)
    {
        // 预热阶段：丢弃帧以等待图像稳定
        for (int i = 0; i < warmupFrames; i++)
        {
            // These frames are captured only to be thrown away.
            var _ = await _imageSource.CaptureWholeAsync();
        }

        var targets = new List<double>();

        for (int i = 0; i < sampleCount; i++)
        {
            var image = await _imageSource.CaptureWholeAsync();
            // Null captures are skipped, so the average may cover fewer than sampleCount frames.
            if (image != null)
            {
                var (imageBytes, width, height) = image.Value;
                // Because it follows the capture, this delay spaces successive captures 200 ms
                // apart rather than delaying this frame.
                await Task.Delay(200);  // 增加等待时间，确保图像稳定
                double target = CalculateTargetGrayEx(imageBytes, width, height, roiSize);
                Logger.Information($"采样灰度:序号:{i} target={target}");
                targets.Add(target);
            }
        }

        // Reached when every capture was null or sampleCount is zero or less.
        if (targets.Count == 0)
        {
            throw new Exception("未采集到有效图像！");
        }

        return targets.Average();
    }

    /// <summary>
    /// 计算 ROI 图像的灰度值（返回平均值）
    /// </summary>
    /// <remarks>
    /// 像素数据按 roiSize×roiSize 的 Mono8 图像解释
    /// </remarks>
    private static double CalculateTargetGray(byte[] pixels, int roiSize)
    {
        using var mat = pixels.ToMat(PixelType.Mono8, roiSize, roiSize);
        var mean = Cv2.Mean(mat);

        return mean.Val0;
    }

    /// <summary>
    /// 从图像像素数据计算中心ROI区域的平均灰度值
    /// </summary>
    /// <param name="pixels">8位灰度图像像素数据</param>
    /// <param name="width">图像宽度</param>
    /// <param name="height">图像高度</param>
    /// <param name="roiSize">ROI区域大小</param>
    /// <returns>目标灰度值</returns>
    private static double CalculateTargetGrayEx(byte[] pixels, int width, int height, int roiSize)
    {
        using var mat = pixels.ToMat(PixelType.Mono8, width, height);

        // 计算中心ROI矩形坐标（确保不超出图像边界）
        int roiW = Math.Min(roiSize, Math.Min(width, height));
        // Integer halving centres the square, e.g. 1920×1080 with roi 400 gives (760, 340), and a
        // roi of 1200 shrinks to 1080 at (420, 0).
        var roiRect = new Rect((width - roiW) / 2, (height - roiW) / 2, roiW, roiW);

        // 提取ROI区域并计算灰度均值
        using var roiMat = new Mat(mat, roiRect);
        var mean = Cv2.Mean(roiMat);

        return mean.Val0;
    }

    /// <summary>
    /// 从图像直方图统计计算理想灰度值
    /// 以像素数不少于5的最低和最高灰度值确定灰度范围，取范围内 55% 处为基础理想值
    /// 高光饱和像素过多时下调 5%，暗区黑点过多时上调 5%
    /// 结果限定在起止灰度值各向内 10 的区间内
    /// </summary>
    /// <param name="pixels">图像像素数据（8位灰度）</param>
    /// <returns>理想灰度值</returns>
    private static double CalculateIdealTargetFromHistogram(byte[] pixels)
    {
        // 1. 统计 256 个灰度值的像素数量直方图
        int[] histogram = new int[256];
        foreach (byte p in pixels)
            histogram[p]++;

        // 2. 寻找灰度值起始点（第一个有足够像素的灰度值）
        int minGray = 0;
        // minGray stays 0 and maxGray stays 255 when no level reaches five pixels.
        for (int i = 0; i < 256; i++)
            if (histogram[i] >= 5)
            {
                minGray = i;
                break;
            }

        // 3. 寻找灰度值终点（最后一个有足够像素的灰度值）
        int maxGray = 255;
        for (int i = 255; i >= 0; i--)
            if (histogram[i] >= 5)
            {
                maxGray = i;
                break;
            }

        // 4. 计算灰度范围
        int range = maxGray - minGray;

        // 5. 统计高亮饱和区（250+）
        int highBright = 0;
        for (int i = 250; i < 256; i++)
            highBright += histogram[i];

        // 6. 统计暗区黑点（0-5）
        int darkBlack = 0;
        // Both adjustments can apply. E.g. min 20 and max 220 give 20 + 200×0.55 = 130, and with
        // both counts over 2% of pixels this becomes 130×0.95×1.05 ≈ 129.7, kept within [30, 210].
        // Math.Clamp throws ArgumentException when maxGray - minGray is under 20.
        for (int i = 0; i < 6; i++)
            darkBlack += histogram[i];

        // 7. 全图像素总量
        int total = pixels.Length;

        // 8. 基础理想值 = 起始灰度 + 55% 范围
        double ideal = minGray + range * 0.55;

        // 9. 高光过曝严重 → 目标值下调 5%
        if (highBright > total * 0.02) ideal *= 0.95;

        // 10. 暗区黑点偏多 → 目标值上调 5%
        if (darkBlack > total * 0.02) ideal *= 1.05;

        // 11. 强制限定安全区间，防止极端值
        return Math.Clamp(ideal, minGray + 10, maxGray - 10);
    }
}
