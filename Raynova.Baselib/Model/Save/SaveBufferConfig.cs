using Raynova.Baselib.Enums.Common;

namespace Raynova.Baselib.Model.Save;

/// <summary>
/// 保存缓冲的配置快照（由 SaveSettings.ToBufferConfig 生成，热更新时整体换引用）
/// </summary>
public class SaveBufferConfig
{
    /// <summary>
    /// 是否启用保存
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// 缓冲字节预算
    /// </summary>
    public long BytesBudget { get; init; }

    /// <summary>
    /// 写盘线程取队列的等待时间（毫秒）
    /// </summary>
    public int TakeWaitMs { get; init; }

    /// <summary>
    /// 统计日志间隔（秒）
    /// </summary>
    public int StatsLogIntervalSec { get; init; }

    public SaveCategoryConfig Ng { get; init; } = new();
    public SaveCategoryConfig Ok { get; init; } = new();
    public SaveCategoryConfig Full { get; init; } = new();

    /// <summary>
    /// 按类别取配置
    /// </summary>
    public SaveCategoryConfig this[SaveCategory category] =>
        category == SaveCategory.Ng ? Ng : category == SaveCategory.Ok ? Ok : Full;
}
