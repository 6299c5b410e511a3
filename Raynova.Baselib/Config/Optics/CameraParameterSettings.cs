using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.RecipeInfo;

namespace Raynova.Baselib.Config.Optics;

/// <summary>
/// 相机参数设置
/// </summary>
public class CameraParameterSettings
{
    /// <summary>
    /// 相机品牌
    /// </summary>
    public CameraBrand Brand { get; set; } = CameraBrand.Hikrobot;

    /// <summary>
    /// 相机型号
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// 访问模式
    /// </summary>
    public CameraAccessMode AccessMode { get; set; } = CameraAccessMode.Exclusive;

    /// <summary>
    /// 检测时是否硬触发（否则软触发）
    /// </summary>
    public bool IsHardTrigger { get; set; }

    /// <summary>
    /// 打开相机的最多尝试次数（每次失败等 1 s）
    /// </summary>
    public int MaxOpenTime { get; set; } = 3;

    /// <summary>
    /// SDK 图像缓存节点数
    /// </summary>
    public int ImageNodeNum { get; set; } = 10;

    /// <summary>
    /// 心跳超时（ms）
    /// </summary>
    public int HeartbeatTimeout { get; set; } = 5000;

    /// <summary>
    /// 采集帧率（fps）
    /// </summary>
    public double AcquisitionFrameRate { get; set; } = 10;

    /// <summary>
    /// 标称曝光时间（μs），浏览与默认配方使用
    /// </summary>
    public long ExposureTimeNominal { get; set; } = 10000;

    /// <summary>
    /// 最小曝光时间（μs）
    /// </summary>
    public long ExposureTimeMin { get; set; } = 100;

    /// <summary>
    /// 最大曝光时间（μs）
    /// </summary>
    public long ExposureTimeMax { get; set; } = 100000;

    /// <summary>
    /// 曝光扫描时标称值左右的范围（μs）
    /// </summary>
    public long ExposureTimeOffset { get; set; } = 5000;

    /// <summary>
    /// 曝光扫描步长（μs）
    /// </summary>
    public long ExposureTimeStep { get; set; } = 1000;

    /// <summary>
    /// 自动曝光最多迭代次数
    /// </summary>
    public int AutoExposureIterations { get; set; } = 3;

    /// <summary>
    /// 评分方差阈值
    /// </summary>
    public double ScoreVarianceThreshold { get; set; } = 1;

    /// <summary>
    /// 预热帧数
    /// </summary>
    public int WarmupFrames { get; set; } = 2;

    /// <summary>
    /// 初扫点数
    /// </summary>
    public int CoarseScanPoints { get; set; } = 5;

    /// <summary>
    /// 每个扫描点采集的帧数
    /// </summary>
    public int FramesPerPoint { get; set; } = 3;

    /// <summary>
    /// 精扫范围因子
    /// </summary>
    public double FineScanRangeFactor { get; set; } = 0.5;

    /// <summary>
    /// 触发滤波（μs）
    /// </summary>
    public int TriggerFilter { get; set; }

    /// <summary>
    /// 传感器宽（mm）
    /// </summary>
    public double SensorWidth { get; set; }

    /// <summary>
    /// 传感器高（mm）
    /// </summary>
    public double SensorHeight { get; set; }

    /// <summary>
    /// 分辨率宽（像素）
    /// </summary>
    public int ResolutionWidth { get; set; }

    /// <summary>
    /// 分辨率高（像素）
    /// </summary>
    public int ResolutionHeight { get; set; }

    /// <summary>
    /// 获取指定相机的默认配方：标称曝光时间
    /// </summary>
    /// <param name="cameraId">相机序号</param>
    public CameraRecipe GetDefaultRecipe(int cameraId)
    {
        return new CameraRecipe { ExposureTime = ExposureTimeNominal };
    }

    /// <summary>
    /// 克隆相机参数
    /// </summary>
    public CameraParameterSettings Clone()
    {
        return (CameraParameterSettings)MemberwiseClone();
    }
}
