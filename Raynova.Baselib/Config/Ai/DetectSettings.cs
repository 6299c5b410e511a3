namespace Raynova.Baselib.Config.Ai;

/// <summary>
/// 检测设置
/// </summary>
public class DetectSettings
{
    /// <summary>
    /// 缺省药片直径（mm），配方没有托盘模板时使用
    /// </summary>
    public double Diameter { get; set; }

    /// <summary>
    /// 同排相邻穴位水平间距与其中位数的允许偏差（像素），超出的间距不计入孔距
    /// </summary>
    public double XTolerance { get; set; }

    /// <summary>
    /// 垂直方向的允许偏差（像素）
    /// </summary>
    public double YTolerance { get; set; }
}
