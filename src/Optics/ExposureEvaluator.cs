/*
 * Scores one exposure time from several camera frames and reports how steady that score is.
 * EvaluateStableAsync discards warm-up captures. For each sample frame it cuts a centred square
 * with CutRoi, analyses it as 8-bit mono, tags it with the exposure and target mean, and passes it
 * to the image source. It rejects the run when too few frames are analysed, drops score outliers
 * by interquartile range, and returns per-field averages plus the sample variance of the exposure
 * score.
 */
using OpenCvSharp;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Optics.Analysis;

namespace ObveTor.Core.Optics
{
    /// <summary>
    /// 曝光评估器 - 拍摄多帧并组合评分（增强鲁棒性）
    /// </summary>
    public class ExposureEvaluator
    {
        private readonly IImageSource _imageSource;

        public ExposureEvaluator(IImageSource imageSource)
        {
            _imageSource = imageSource;
        }

        /// <summary>
        /// 评估指定曝光时间的图像质量（带稳定帧过滤，延时优化版）
        /// </summary>
        public async Task<(ImageMetrics? metrics, double stabilityScore)> EvaluateStableAsync(
            long exposureTime,
            double targetMean,
            int roiSize,
            int warmupFrames,
            int sampleFrames,
            double validRatio = 0.6)
        {
            int i = 0;
            // 1. 预热帧
            while (i < warmupFrames)
            {
                // Warm-up captures are discarded; only frames taken after them are analysed.
                await _imageSource.CaptureWholeAsync();
                i++;
            }

            // 2. 采集指标
            var allMetrics = new List<ImageMetrics>(sampleFrames);

            i = 0;
            while (i < sampleFrames)
            {
                var frame = await _imageSource.CaptureWholeAsync();
                // A capture with no image is skipped; it still counts as a sample, so the
                // valid-ratio check below sees it.
                if (frame == null)
                {
                    i++;
                    continue;
                }
                var (pixels, width, height) = frame.Value;

                var roiData = CutRoi(pixels, width, height, roiSize);
                // Same clamp as in CutRoi, so the width and height given to the analyser match the
                // buffer it returns.
                var size = Math.Min(roiSize, Math.Min(width, height));

                var metrics = ImageQualityAnalyzer.Analyze(
                    roiData, size, size,
                    Raynova.Baselib.Enums.Optics.PixelType.Mono8,
                    targetMean,
                    null);

                metrics.ExposureTime = exposureTime;
                metrics.TargetMean = targetMean;
               await _imageSource.FreshImageMetricsAsync(metrics);
                allMetrics.Add(metrics);
                i++;

            }

            // 3. 过滤有效帧
            if (allMetrics.Count < sampleFrames * validRatio)
            {
                // Example: 10 samples with ratio 0.6 need at least 6 analysed frames; with 5, the
                // run yields no metrics and the largest double as its stability score.
                return (null, double.MaxValue);
            }

            // 4. IQR 过滤异常值
            var sortedScores = allMetrics.Select(m => m.ExposureScore).OrderBy(x => x).ToList();
            // Quartiles are picked by index, not interpolated: for 8 scores q1 is element 2 and q3
            // is element 6, so scores 1 to 8 give q1 3, q3 7, IQR 4 and a kept range of -3 to 13.
            var q1 = sortedScores[sortedScores.Count / 4];
            var q3 = sortedScores[sortedScores.Count * 3 / 4];
            var iqr = q3 - q1;
            var lower = q1 - 1.5 * iqr;
            var upper = q3 + 1.5 * iqr;

            var filteredMetrics = allMetrics.Where(m => m.ExposureScore >= lower && m.ExposureScore <= upper).ToList();

            // Falls back to every analysed frame so the averages below never run over an empty
            // list.
            if (filteredMetrics.Count == 0)
                filteredMetrics = allMetrics;

            // 5. 稳定性（方差）
            double mean = 0, m2 = 0;
            int count = 0;
            foreach (var m in filteredMetrics)
            {
                count++;
                // Welford's running mean and sum of squared deviations; scores 2 and 4 end with
                // mean 3 and m2 2, hence variance 2 below.
                var delta = m.ExposureScore - mean;
                mean += delta / count;
                var delta2 = m.ExposureScore - mean;
                m2 += delta * delta2;
            }

            // Sample variance divides by n-1; a single frame reports zero spread.
            var variance = count > 1 ? m2 / (count - 1) : 0;

            // 6. 综合指标
            var result = new ImageMetrics
            {
                ExposureTime = exposureTime,
                TargetMean = targetMean,
                ExposureScore = mean,
                OverallScore = filteredMetrics.Average(m => m.OverallScore),
                MeanGray = filteredMetrics.Average(m => m.MeanGray),
                ClipRatio = filteredMetrics.Average(m => m.ClipRatio),
                Sharpness = filteredMetrics.Average(m => m.Sharpness),
                Contrast = filteredMetrics.Average(m => m.Contrast),
                Snr = filteredMetrics.Average(m => m.Snr),
                EdgeStrength = filteredMetrics.Average(m => m.EdgeStrength)
            };

            return (result, variance);
        }

        /// <summary>
        /// 从全图截取中心 ROI
        /// </summary>
        private static byte[] CutRoi(byte[] pixels, int width, int height, int roiSize)
        {
            // The ROI Mat is a view into the full-image Mat, and GetArray copies its pixels into a
            // new array before both Mats are disposed.
            using var fullMat = pixels.ToMat(Raynova.Baselib.Enums.Optics.PixelType.Mono8, width, height);
            var size = Math.Min(roiSize, Math.Min(width, height));
            // Centred square; for a 1920x1080 frame and roiSize 512 the rectangle starts at (704,
            // 284).
            var roiRect = new OpenCvSharp.Rect(
                (width - size) / 2,
                (height - size) / 2,
                size, size);

            using var roiMat = new OpenCvSharp.Mat(fullMat, roiRect);
            var buffer = new byte[size * size];
            roiMat.GetArray(out buffer);
            return buffer;
        }
    }
}
