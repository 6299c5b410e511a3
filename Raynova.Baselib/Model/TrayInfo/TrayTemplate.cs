namespace Raynova.Baselib.Model.TrayInfo;

/// <summary>
/// 托盘模板
/// </summary>
public class TrayTemplate
{
    /// <summary>
    /// 托盘型号
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// 药片直径（mm）
    /// </summary>
    public double Diameter { get; set; }

    /// <summary>
    /// 有效穴位数量
    /// </summary>
    public int ValidSlotCount { get; set; }
}
