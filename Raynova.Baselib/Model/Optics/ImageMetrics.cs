namespace Raynova.Baselib.Model.Optics;

/// <summary>
/// 图像质量指标
/// </summary>
public class ImageMetrics
{
    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    public long ExposureTime { get; set; }

    /// <summary>
    /// 物距（mm）
    /// </summary>
    public double ObjectDistance { get; set; }

    /// <summary>
    /// 目标灰度值
    /// </summary>
    public double TargetMean { get; set; }

    /// <summary>
    /// 平均灰度
    /// </summary>
    public double MeanGray { get; set; }

    /// <summary>
    /// 截断（纯黑 0 或饱和 255）像素占比，0-1
    /// </summary>
    public double ClipRatio { get; set; }

    /// <summary>
    /// 清晰度：拉普拉斯响应的方差
    /// </summary>
    public double Sharpness { get; set; }

    /// <summary>
    /// 对比度：灰度标准差
    /// </summary>
    public double Contrast { get; set; }

    /// <summary>
    /// 信噪比：平均灰度 / 灰度标准差
    /// </summary>
    public double Snr { get; set; }

    /// <summary>
    /// 边缘强度：Sobel 梯度幅值的平均值
    /// </summary>
    public double EdgeStrength { get; set; }

    /// <summary>
    /// 曝光评分（0-100），平均灰度等于目标灰度时最高
    /// </summary>
    public double ExposureScore { get; set; }

    /// <summary>
    /// 综合评分（0-100）
    /// </summary>
    public double OverallScore { get; set; }
}
