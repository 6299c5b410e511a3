/*
 * Computes image-quality metrics for a frame, or for an ROI of it, on a grayscale copy using
 * OpenCV. It reduces the frame to mean gray, standard deviation, clipped-pixel ratio, Laplacian
 * variance and mean Sobel magnitude. From these it derives SNR, an exposure score and a weighted
 * overall score. ExposureTime and ObjectDistance in the returned metrics are not set here.
 */
using OpenCvSharp;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Model.Optics;

namespace Raynova.Baselib.Optics.Analysis;

/// <summary>
/// 图像质量分析：灰度、截断、清晰度、对比度、信噪比、边缘强度与曝光评分
/// </summary>
public static class ImageQualityAnalyzer
{
    /// <summary>
    /// 分析图像质量
    /// </summary>
    /// <param name="pixels">图像裸数据</param>
    /// <param name="width">图像宽度</param>
    /// <param name="height">图像高度</param>
    /// <param name="pixelType">像素格式</param>
    /// <param name="targetMean">目标灰度值</param>
    /// <param name="roi">分析区域，null 时分析整幅图像</param>
    public static ImageMetrics Analyze(byte[] pixels, int width, int height, PixelType pixelType, double targetMean, Rect? roi)
    {
        using var image = pixels.ToMat(pixelType, width, height);
        using var gray = new Mat();
        if (image.Channels() == 3)
            Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        else
            image.CopyTo(gray);
        // The ROI Mat is a view sharing gray's data; Clone gives the whole-image case its own Mat
        // so both branches are disposed the same way.
        using var area = roi.HasValue ? new Mat(gray, roi.Value) : gray.Clone();

        Cv2.MeanStdDev(area, out var mean, out var stdDev);
        double meanGray = mean.Val0;
        double contrast = stdDev.Val0;

        // 非截断像素：1-254
        using var unclipped = new Mat();
        Cv2.InRange(area, new Scalar(1), new Scalar(254), unclipped);
        // Only pixels at exactly 0 or 255 count as clipped. Example: 950 of 1000 pixels inside
        // 1-254 gives clipRatio 0.05.
        double clipRatio = 1.0 - (double)Cv2.CountNonZero(unclipped) / area.Total();

        using var laplacian = new Mat();
        // A 64-bit float output keeps the negative Laplacian responses that an 8-bit result would
        // saturate to zero, so the variance reflects real edge energy.
        Cv2.Laplacian(area, laplacian, MatType.CV_64F);
        Cv2.MeanStdDev(laplacian, out _, out var lapStd);
        double sharpness = lapStd.Val0 * lapStd.Val0;

        using var dx = new Mat();
        using var dy = new Mat();
        using var magnitude = new Mat();
        Cv2.Sobel(area, dx, MatType.CV_64F, 1, 0);
        Cv2.Sobel(area, dy, MatType.CV_64F, 0, 1);
        Cv2.Magnitude(dx, dy, magnitude);
        double edgeStrength = Cv2.Mean(magnitude).Val0;

        // A uniform area has zero deviation; SNR is then reported as 0 instead of dividing by
        // zero.
        double snr = contrast > 0 ? meanGray / contrast : 0;

        // 平均灰度偏离目标越远评分越低，等于目标时为 100
        double exposureScore = 100.0 * (1.0 - Math.Abs(meanGray - targetMean) / 255.0);

        // 各项归一化到 0-100 后加权，再按截断比例扣减
        double sharpnessScore = 100.0 * sharpness / (sharpness + 100.0);
        double edgeScore = 100.0 * edgeStrength / (edgeStrength + 50.0);
        double contrastScore = Math.Min(100.0, contrast / 64.0 * 100.0);
        double snrScore = 100.0 * snr / (snr + 5.0);
        // Worked example: mean 100 with target 128 gives exposure 89.0; sharpness 100, edge 50,
        // contrast 32 and SNR 5 each score 50. The weighted sum is 61.7, and with clipRatio 0.1
        // the overall score is 55.5.
        double overallScore = (0.3 * exposureScore + 0.3 * sharpnessScore + 0.2 * edgeScore
                               + 0.1 * contrastScore + 0.1 * snrScore) * (1.0 - clipRatio);

        return new ImageMetrics
        {
            TargetMean = targetMean,
            MeanGray = meanGray,
            ClipRatio = clipRatio,
            Sharpness = sharpness,
            Contrast = contrast,
            Snr = snr,
            EdgeStrength = edgeStrength,
            ExposureScore = exposureScore,
            OverallScore = overallScore
        };
    }
}
