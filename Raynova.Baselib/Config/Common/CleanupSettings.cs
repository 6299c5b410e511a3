namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 磁盘清理设置
/// </summary>
public class CleanupSettings
{
    /// <summary>
    /// 是否启用磁盘巡检清理
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 巡检间隔（分钟）
    /// </summary>
    public int IntervalMin { get; set; } = 10;

    /// <summary>
    /// 剩余空间门限（GB），低于此值触发临时清理
    /// </summary>
    public long MinFreeGb { get; set; } = 50;

    /// <summary>
    /// 保留期
    /// </summary>
    public RetentionSettings Retention { get; set; } = new RetentionSettings();
}
