using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机参数；读不到的值为 null 或 0
/// </summary>
public class CameraParameter
{
    /// <summary>
    /// 采集帧率（fps）
    /// </summary>
    public double AcquisitionFrameRate { get; set; }

    /// <summary>
    /// 信噪比
    /// </summary>
    public double Snr { get; set; }

    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    public long ExposureTime { get; set; }

    /// <summary>
    /// 增益
    /// </summary>
    public double Gain { get; set; }

    public TriggerMode? TriggerMode { get; set; }

    public TriggerPolarity? TriggerPolarity { get; set; }

    /// <summary>
    /// 触发滤波（μs）
    /// </summary>
    public int TriggerFilter { get; set; }

    /// <summary>
    /// 触发延时（μs）
    /// </summary>
    public int TriggerDelay { get; set; }

    public ExposureAutoMode? ExposureAutoMode { get; set; }

    public TriggerSource? TriggerSource { get; set; }

    public PixelType? PixelType { get; set; }

    public AcquisitionMode? AcquisitionMode { get; set; }

    /// <summary>
    /// 网络包大小（字节）
    /// </summary>
    public int PackageSize { get; set; }

    /// <summary>
    /// 心跳超时（ms）
    /// </summary>
    public int HeartbeatTimeout { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
