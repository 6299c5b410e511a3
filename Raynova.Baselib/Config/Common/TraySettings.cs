namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 托盘设置（mm）
/// </summary>
public class TraySettings
{
    /// <summary>
    /// 托盘内框宽度
    /// </summary>
    public double InnerWidth { get; set; }

    /// <summary>
    /// 托盘内框高度
    /// </summary>
    public double InnerHeight { get; set; }

    /// <summary>
    /// 默认药片直径
    /// </summary>
    public double Diameter { get; set; }
}
