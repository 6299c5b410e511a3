namespace Raynova.Baselib.Model.Optics;

/// <summary>
/// 光学检测的图像来源
/// </summary>
public interface IImageSource
{
    /// <summary>
    /// 采集下一帧完整的 Mono8 图像，超时未收到时返回 null
    /// </summary>
    Task<(byte[] pixels, int width, int height)?> CaptureWholeAsync();

    /// <summary>
    /// 上报一帧图像的质量指标
    /// </summary>
    Task FreshImageMetricsAsync(ImageMetrics metrics);
}
