using Raynova.Baselib.Enums.Motion;

namespace Raynova.Baselib.Config.Motion;

/// <summary>
/// 轴参数设置
/// </summary>
public class AxisPointSettings
{
    /// <summary>
    /// 轴类型
    /// </summary>
    public DalrezaAxesType Info { get; set; }

    /// <summary>
    /// 运控卡上的轴号
    /// </summary>
    public int AxisNo { get; set; }

    /// <summary>
    /// 运动速度（mm/s）
    /// </summary>
    public double Speed { get; set; }

    /// <summary>
    /// 克隆轴参数
    /// </summary>
    public AxisPointSettings Clone()
    {
        return (AxisPointSettings)MemberwiseClone();
    }
}
