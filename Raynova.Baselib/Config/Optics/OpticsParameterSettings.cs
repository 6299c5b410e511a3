namespace Raynova.Baselib.Config.Optics;

/// <summary>
/// 光学系统参数设置
/// </summary>
public class OpticsParameterSettings
{
    /// <summary>
    /// 相机数量（相机序号 1..CameraCount）
    /// </summary>
    public int CameraCount { get; set; }

    /// <summary>
    /// 相机序号 → 相机序列号
    /// </summary>
    public Dictionary<int, string> CameraSns { get; set; } = new Dictionary<int, string>();

    /// <summary>
    /// 检测区域边长（mm）
    /// </summary>
    public double Roi { get; set; }

    /// <summary>
    /// 克隆光学系统参数
    /// </summary>
    public OpticsParameterSettings Clone()
    {
        var obj = (OpticsParameterSettings)MemberwiseClone();
        obj.CameraSns = new Dictionary<int, string>(CameraSns);
        return obj;
    }
}
