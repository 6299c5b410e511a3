/*
 * Picks an exposure time by scanning a camera around a centre value and scoring each point.
 * Evaluate first sets the centre exposure and measures a target gray once through
 * TargetMeanCalculator. The coarse scan then steps the exposure upward from centre minus offset
 * and asks ExposureEvaluator for a multi-frame score and variance at each point. It drops
 * high-variance points and keeps the best ExposureScore. Scan parameters are read from the
 * settings once in the constructor, and OpticsAutoDetector reuses the static SelectOptimalResult
 * for its object-distance scan.
 */
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Utils.Optics;

namespace ObveTor.Core.Optics;

/// <summary>
/// 曝光扫描结果评估器
/// 负责曝光扫描算法和结果选择逻辑
/// 单点评估由 ExposureEvaluator 负责
/// </summary>
public class ExposureScanner
{
    private ExposureEvaluator _exposureEvaluator;
    private readonly TargetMeanCalculator _targetMeanCalculator;
    private readonly long _exposureTimeOffset;   // 左右扫描范围
    private readonly long _exposureTimeStep;     // 扫描步长
    private readonly double _varianceThreshold;  // 方差阈值：超过此阈值认为是脏环
    private readonly long _exposureTimeMin;      // 相机支持的最小曝光时间
    private readonly long _exposureTimeMax;      // 相机支持的最大曝光时间
    private readonly long _exposureTimeNominal;  // 当前相机设置的曝光时间
    private readonly int _warmupFrames;          // 预热帧数
    private readonly int _coarseScanPoints;      // 初扫点数（5-9）
    private readonly int _framesPerPoint;        // 每步采集帧数
    private readonly double _fineScanRangeFactor; // 精扫范围因子
    private readonly int _roiPixelSize;          // ROI像素大小

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="opticsSettings">全局设置</param>
    /// <param name="exposureEvaluator">曝光值评估器</param>
    /// <param name="targetMeanCalculator">目标灰度值计算器</param>
    /// <param name="calibrator">标定配置</param>
    public ExposureScanner(
        OpticsSettings opticsSettings,
        ExposureEvaluator exposureEvaluator,
        TargetMeanCalculator targetMeanCalculator,
        TelecentricLensCalibrator calibrator)
    {
        _exposureEvaluator = exposureEvaluator;
        _targetMeanCalculator = targetMeanCalculator;

        // 从全局设置构建参数
        _exposureTimeOffset = opticsSettings.Camera.ExposureTimeOffset;
        _exposureTimeStep = opticsSettings.Camera.ExposureTimeStep;
        _varianceThreshold = opticsSettings.Camera.ScoreVarianceThreshold;
        _exposureTimeMin = opticsSettings.Camera.ExposureTimeMin;
        _exposureTimeMax = opticsSettings.Camera.ExposureTimeMax;
        _exposureTimeNominal = opticsSettings.Camera.ExposureTimeNominal;
        // Warmup values of 3 or more become 2, and smaller values pass through, e.g. 5 becomes 2
        // and 1 stays 1.
        _warmupFrames = opticsSettings.Camera.WarmupFrames < 3 ? opticsSettings.Camera.WarmupFrames : 2;
        // E.g. a configured 3 becomes 5 and 12 becomes 9.
        _coarseScanPoints = Math.Clamp(opticsSettings.Camera.CoarseScanPoints, 5, 9);
        _framesPerPoint = opticsSettings.Camera.FramesPerPoint;
        _fineScanRangeFactor = opticsSettings.Camera.FineScanRangeFactor;
        _roiPixelSize = calibrator.ToPixelSize(opticsSettings.Optics.Roi);
    }

    /// <summary>
    /// 执行曝光扫描评估
    /// 评估完成后相机会自动设置为最优曝光时间
    /// </summary>
    /// <param name="camera">当前使用的相机</param>
    /// <param name="exposureTime">要扫描的基准曝光时间（μs）</param>
    /// <returns>最优结果 ImageMetrics</returns>
    public async Task<ImageMetrics> Evaluate(ICamera camera, long exposureTime)
    {
        // 确定扫描中心点：优先使用传入的 exposureTime，
        // 否则回退到标称值
        long centerExposure = exposureTime > _exposureTimeMin ? exposureTime : _exposureTimeNominal;

        // 确保设置的是 scanner 的中心点
        await camera.SetExposureTime(centerExposure);
        // Gives the camera time to apply the centre exposure before frames are taken for the
        // target mean.
        await Task.Delay(200);

        // The target gray is measured once, at the centre exposure, and that same value is used to
        // score every scan point.
        double targetMean = await _targetMeanCalculator.CalculateAsync(_roiPixelSize);
        Logger.Information($"目标灰度计算完成: TargetMean={targetMean:F1}, 中心曝光={centerExposure}μs");

        // 初扫步长按初扫点数均分完整 Offset 范围，且不小于配置步长
        long step = Math.Max(_exposureTimeStep, _exposureTimeOffset * 2 / (_coarseScanPoints - 1));
        // Step is the full span split over the coarse points with integer division, with the
        // configured step as its floor. E.g. offset 2000 and 5 points give 4000/4 = 1000. With a
        // configured step of 1500 and no clipping by camera limits, the points are centre-2000,
        // centre-500 and centre+1000; the next, centre+2500, passes the end, so only three are
        // scanned.
        var coarseResult = await CoarseScanWithMultiSampling(camera, targetMean, centerExposure, _exposureTimeOffset, step, _coarseScanPoints, _warmupFrames, _framesPerPoint, _varianceThreshold);
        if (coarseResult == null)
        {
            // No point was scored, so the camera is left at the centre exposure and the caller
            // gets null.
            return null;
        }

        Logger.Information($"初扫结果: TargetMean={coarseResult.ExposureScore:F1}, 中心曝光={coarseResult.ExposureScore}μs,exposureTime:{coarseResult.ExposureTime}");

        // 确保相机设置为最优曝光时间
        await camera.SetExposureTime(coarseResult.ExposureTime);
        return coarseResult;
    }

    // ==================== 公共辅助方法 ====================

    /// <summary>
    /// 综合评估结果选择最优结果（用于仪器优化）
    /// </summary>
    public static ImageMetrics SelectOptimalResult(
        List<(ImageMetrics Metrics, double Variance)> results,
        double varianceThreshold,
        Func<ImageMetrics, double> scoreSelector,
        bool sortByDistance = false)
    {
        // Points whose variance exceeds the threshold are dropped, and if that would drop every
        // one, the whole list is used instead.
        var validResults = results.Where(x => x.Variance <= varianceThreshold).ToList();
        if (validResults.Count == 0)
        {
            validResults = results;
        }

        // Max throws InvalidOperationException when the results list is empty.
        double maxScore = validResults.Max(x => scoreSelector(x.Metrics));
        // Each result scoring at least 95% of the best is a candidate, e.g. a best of 80 keeps
        // scores of 76 and above.
        var topResults = validResults.Where(x => scoreSelector(x.Metrics) >= maxScore * 0.95).ToList();

        // 曝光扫描时按曝光时间排序，取中间位置的结果
        // 物镜扫描时按物距升序排序，取物距最小的结果
        // 由调用方通过 sortByDistance 参数控制
        ImageMetrics selected;
        if (!sortByDistance)
        {
            // Candidates sorted by exposure time are indexed at Count / 2. An odd count gives the
            // median and an even count the upper middle, e.g. index 2 of 4.
            selected = topResults.OrderBy(x => x.Metrics.ExposureTime).ElementAt(topResults.Count / 2).Metrics;
        }
        else
        {
            // 物镜扫描：按物距升序排序
            selected = topResults.OrderBy(x => x.Metrics.ObjectDistance).First().Metrics;
        }

        return selected;
    }

    // ==================== 粗扫方法 ====================

    /// <summary>
    /// 初扫 - 多样本版本
    /// 在中心点附近进行初扫搜索
    /// 覆盖完整 ExposureTimeOffset 范围：beginExposure = center - offset，endExposure = center + offset
    /// </summary>
    private async Task<ImageMetrics> CoarseScanWithMultiSampling(
        ICamera camera,
        double targetMean,
        long centerExposure,
        long offset,
        long step,
        int scanPoints,
        int warmupFrames,
        int framesPerPoint,
        double varianceThreshold)
    {
        var results = await ScanWithMultiSampling(camera, targetMean, centerExposure, offset, step, scanPoints, warmupFrames, framesPerPoint);

        // Reached when no exposure point produced metrics.
        if (results.Count == 0)
        {
            Logger.Error($"粗扫结果为空");
            return null;
        }

        // 过滤掉脏环
        var validResults = results.Where(x => x.Variance <= varianceThreshold).ToList();
        // If every point exceeds the variance threshold, all are kept. OrderByDescending is stable
        // and points arrive in rising exposure order, so among equal scores the lowest exposure
        // wins.
        if (validResults.Count == 0)
        {
            validResults = results;
        }

        // 选择曝光评分最高的作为中心点
        return validResults.OrderByDescending(x => x.Metrics.ExposureScore).First().Metrics;
    }

    // ==================== 精扫方法 ====================

    /// <summary>
    /// 精扫 - 多样本版本
    /// 在初扫结果附近进行精扫搜索，覆盖完整 ExposureTimeOffset 范围
    /// beginExposure = center - offset，endExposure = center + offset
    /// </summary>
    private async Task<ImageMetrics?> FineScanWithMultiSampling(
        ICamera camera,
        double targetMean,
        long centerExposure,
        long offset,
        long step,
        double varianceThreshold,
        int warmupFrames,
        int framesPerPoint)
    {
        // The point count covers the whole span at the given step, e.g. offset 2000 and step 500
        // give 4000/500 + 1 = 9.
        int scanPoints = (int)(offset * 2 / step) + 1;

        var results = await ScanWithMultiSampling(camera, targetMean, centerExposure, offset, step, scanPoints, warmupFrames, framesPerPoint);

        if (results.Count == 0)
        {
            return null;
        }

        // 过滤掉脏环
        var validResults = results.Where(x => x.Variance <= varianceThreshold).ToList();
        if (validResults.Count == 0)
        {
            validResults = results;
        }

        // 选择曝光评分最高的作为最终结果
        return validResults.OrderByDescending(x => x.Metrics.ExposureScore).First().Metrics;
    }

    // ==================== 核心扫描方法 ====================

    /// <summary>
    /// 核心扫描方法 - 多样本版本
    /// 每曝光时间点采集 framesPerPoint 帧进行稳定评估
    /// </summary>
    private async Task<List<(ImageMetrics Metrics, double Variance, long ExposureTime)>> ScanWithMultiSampling(
        ICamera camera,
        double targetMean,
        long centerExposure,
        long offset,
        long step,
        int scanPoints,
        int warmupFrames,
        int framesPerPoint)
    {
        var results = new List<(ImageMetrics Metrics, double Variance, long ExposureTime)>();

        // 确定扫描范围：center ± Offset，并限定在相机支持的曝光范围内
        long beginExposure = Math.Max(_exposureTimeMin, centerExposure - offset);
        // The span is clipped to the camera limits, so it is off centre when a limit cuts in, e.g.
        // min 100, centre 1000 and offset 2000 give 100 to 3000.
        long endExposure = Math.Min(_exposureTimeMax, centerExposure + offset);
        for (int i = 0; i < scanPoints; i++)
        {
            long exp = beginExposure + (i * step);
            // The scan stops at the clipped end even when fewer than scanPoints exposures were
            // taken.
            if (exp > endExposure)
                break;

            Logger.Debug($"ScanWithMultiSampling  beginExposure:{beginExposure}μs, endExposure={endExposure}, current={exp}");

            await camera.SetExposureTime(exp);

            await Task.Delay(200);

            // 使用统一的扫描点评估方法（边采边算）
            var (metrics, variance) = await _exposureEvaluator.EvaluateStableAsync(exp, targetMean, _roiPixelSize, warmupFrames, framesPerPoint);

            // A point whose evaluation returns null metrics is skipped, so the list can be shorter
            // than the number of exposures set.
            if (metrics is not null)
            {
                Logger.Debug(
                    $"曝光={exp}μs, MeanGray={metrics.MeanGray:F1}, TargetMean={targetMean:F1}, " +
                    $"ExposureScore={metrics.ExposureScore:F2}, OverallScore={metrics.OverallScore:F2} varianceThreshold:{variance}");

                results.Add((metrics, variance, exp));
            }
        }

        return results;
    }
}
