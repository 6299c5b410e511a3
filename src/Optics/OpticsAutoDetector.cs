/*
 * Runs automatic exposure and object-distance searches for a camera. EvaluateByExposure repeats
 * ExposureScanner.Evaluate and feeds each result's exposure back as the next centre until the
 * change falls under 3% or the iteration cap is reached. EvaluateByObjectDistance steps the lens
 * axis across the configured range at a fixed exposure and target gray and scores each stop with
 * ExposureEvaluator. It then picks a stop with ExposureScanner.SelectOptimalResult and moves the
 * axis back there. The ROI and scan settings are read once in the constructor.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Motion;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Utils.Optics;

namespace ObveTor.Core.Optics;

/// <summary>
/// 视觉自动检测系统
/// 通过图像灰度分析实现自动曝光和自动对焦
/// 评估逻辑已封装到 ExposureEvaluator, 扫描逻辑封装到 ExposureScanner
/// 初始化时将 ROI 毫米值转换为像素值，避免重复转换
/// </summary>
public class OpticsAutoDetector
{
    private readonly CameraManager _cameraManager;
    private readonly ExposureEvaluator _exposureEvaluator;
    private readonly ExposureScanner _exposureScanner;
    private readonly IAxis _axis;                     // 镜头轴（物距扫描）
    private readonly int _roiPixelSize;               // ROI像素大小
    private readonly int _maxIterations;              // 最大迭代次数
    /// 收敛阈值：相邻两次迭代曝光时间差异小于该比例则提前终止
    private readonly double _exposureConvergenceThreshold;
    private readonly double _objectDistanceMin;       // 物距扫描起始（mm）
    private readonly double _objectDistanceMax;      // 物距扫描结束（mm）
    private readonly double _objectDistanceStep;     // 物距扫描步进间隔（mm）
    private readonly double _scoreVarianceThreshold;    // 方差阈值
    private readonly int _warmupFrames;              // 预热帧数
    private readonly int _framesPerPoint;             // 每扫描点采集次数

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="opticsSettings">全局设置</param>
    /// <param name="cameraManager">相机管理器，用于获取和设置曝光</param>
    /// <param name="exposureEvaluator">曝光值评估器</param>
    /// <param name="exposureScanner">曝光值扫描器</param>
    /// <param name="calibrator">标定配置</param>
    /// <param name="axis">镜头轴</param>
    public OpticsAutoDetector(
        OpticsSettings opticsSettings,
        CameraManager cameraManager,
        ExposureEvaluator exposureEvaluator,
        ExposureScanner exposureScanner,
        TelecentricLensCalibrator calibrator,
        IAxis axis)
    {
        _cameraManager = cameraManager;
        _exposureEvaluator = exposureEvaluator;
        _exposureScanner = exposureScanner;
        _axis = axis;
        _roiPixelSize = calibrator.ToPixelSize(opticsSettings.Optics.Roi);
        // Iterations are held to 1..3, e.g. 0 becomes 1 and 5 becomes 3.
        _maxIterations = Math.Clamp(opticsSettings.Camera.AutoExposureIterations, 1, 3);
        _exposureConvergenceThreshold = 0.03;
        _objectDistanceMin = opticsSettings.Lens.ObjectDistanceMin;
        _objectDistanceMax = opticsSettings.Lens.ObjectDistanceMax;
        _objectDistanceStep = opticsSettings.Lens.ObjectDistanceStep;
        _scoreVarianceThreshold = opticsSettings.Camera.ScoreVarianceThreshold;
        // Used as configured, without the cap to 2 that ExposureScanner applies to its own warmup.
        _warmupFrames = opticsSettings.Camera.WarmupFrames;
        _framesPerPoint = opticsSettings.Camera.FramesPerPoint;
    }

    /// <summary>
    /// 执行曝光扫描评估
    /// 目标灰度值由 ExposureScanner 内部自行计算
    /// 评估完成后相机会自动设置为最优曝光时间
    /// ExposureTimeOffset 决定扫描范围
    /// </summary>
    /// <param name="cameraId">当前使用的相机ID</param>
    /// <param name="exposureTime">要扫描的基准曝光时间（μs）</param>
    /// <returns>最优结果 ImageMetrics</returns>
    public async Task<ImageMetrics> EvaluateByExposure(int cameraId, long exposureTime)
    {
        ICamera camera = _cameraManager[cameraId];
        if (camera == null)
        {
            // An unknown camera id gives null.
            return null;
        }

        long currentExposureTime = exposureTime;
        ImageMetrics bestResult = null;

        // 迭代扫描曝光时间（最多 _maxIterations 次），收敛时提前终止
        for (int iteration = 1; iteration <= _maxIterations; iteration++)
        {
            // 调用 ExposureScanner 执行曝光扫描（内部自动计算目标灰度值）
            var result = await _exposureScanner.Evaluate(camera, currentExposureTime);
            if (result == null)
            {
                Logger.Warning($"曝光检测失败（第{iteration}次迭代）");
                // A failed pass returns the previous pass's result, or null if the first pass
                // failed.
                return bestResult;
            }

            bestResult = result;

            // 最后一次迭代不参与收敛判断
            if (iteration == _maxIterations)
            {
                Logger.Information($"曝光检测完成（第{iteration}次迭代，最终）");
                break;
            }

            // 计算与上次迭代的相对差异：|current - last| / last
            double relDiff = (double)Math.Abs(result.ExposureTime - currentExposureTime) / currentExposureTime;
            // The change is measured against this pass's centre. E.g. 1000 to 1020 μs is 2% and
            // stops the loop, while 1000 to 1050 is 5%, so the next pass is centred on 1050.
            bool converged = relDiff < _exposureConvergenceThreshold;

            Logger.Information($"曝光扫描（第{iteration}次迭代）: {currentExposureTime}μs → {result.ExposureTime}μs (Δ={relDiff:P1}){(converged ? " ✓已收敛" : "")}");

            if (converged)
            {
                Logger.Information($"曝光时间已收敛（Δ={relDiff:P1} < {_exposureConvergenceThreshold:P0}），停止迭代");
                break;
            }

            // 下一次迭代使用优化后的曝光时间
            currentExposureTime = result.ExposureTime;
        }

        return bestResult;
    }

    /// <summary>
    /// 执行物距扫描评估
    /// 按配置的物距范围和步进遍历物距，
    /// 在分数 >= 最高分95%的候选集中，选物距最小的作为最优物距，并移动到该位置
    /// </summary>
    /// <returns>最优物距</returns>
    public async Task<ImageMetrics?> EvaluateByObjectDistance(int cameraId, long exposureTime, double targetMean)
    {
        var results = new List<(ImageMetrics Metrics, double Variance)>();
        double pos = _objectDistanceMin;
        // The position is built up by repeated double addition, so the final step may land
        // slightly past the maximum; a millionth of a step of slack keeps it in the scan.
        while (pos <= _objectDistanceMax + _objectDistanceStep * 1e-6)
        {
            // The move is awaited before the evaluation, so each score is taken after the move
            // call for this position completes.
            await _axis.AbsoluteMove(pos, true, true);

            // Every stop uses the same exposure time and target gray, so the scores are compared
            // across distances only.
            var (metrics, variance) = await _exposureEvaluator.EvaluateStableAsync(exposureTime, targetMean, _roiPixelSize, _warmupFrames, _framesPerPoint);
            if (metrics is not null)
            {
                // The distance is stored on the metrics so that selection can sort by it and the
                // final move can use it.
                metrics.ObjectDistance = pos;
                results.Add((metrics, variance));
            }
            // E.g. min 10, max 12 and step 0.5 visit 10, 10.5, 11, 11.5 and 12.
            pos += _objectDistanceStep;
        }

        if (results.Count == 0)
        {
            // Nothing was scored, so the axis stays at the last stop and null is returned.
            return null;
        }

        // 物距扫描时使用 OverallScore 选择最优物距，并按物距升序排序选择第一个峰值
        var optimal = ExposureScanner.SelectOptimalResult(
            results,
            _scoreVarianceThreshold,
            metrics => metrics.OverallScore,
            sortByDistance: true);

        // Selection keeps the stops within 95% of the best OverallScore and takes the nearest one.
        // E.g. 70 at 10, 80 at 10.5 and 78 at 11 give a cut of 76, so 10.5 is chosen and the axis
        // returns there.
        await _axis.AbsoluteMove(optimal.ObjectDistance, true, true);

        return optimal;
    }
}
