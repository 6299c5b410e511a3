/*
 * Holds image-saving settings read from savesettings.json through the config base, with a default
 * for every value when the file is absent. ToBufferConfig turns the buffer-related part into a
 * separate snapshot, so later edits to these settings do not reach a buffer already built. Cleanup
 * settings are not part of that snapshot.
 */
using Raynova.Baselib.Model.Save;

namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 图像保存设置：保存缓冲与磁盘清理，文件 savesettings.json。
/// </summary>
public class SaveSettings : ConfigBase
{
    /// <summary>
    /// 是否启用保存
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 缓冲预算（MB）
    /// </summary>
    public long BufferMb { get; set; } = 512;

    /// <summary>
    /// 写盘线程取队列的等待时间（毫秒）
    /// </summary>
    public int TakeWaitMs { get; set; } = 500;

    /// <summary>
    /// 统计日志间隔（秒）
    /// </summary>
    public int StatsLogIntervalSec { get; set; } = 60;

    /// <summary>
    /// NG 图保存配置
    /// </summary>
    public SaveCategoryConfig Ng { get; set; } = new SaveCategoryConfig();

    /// <summary>
    /// OK 图保存配置
    /// </summary>
    public SaveCategoryConfig Ok { get; set; } = new SaveCategoryConfig();

    /// <summary>
    /// 全图保存配置
    /// </summary>
    public SaveCategoryConfig Full { get; set; } = new SaveCategoryConfig();

    /// <summary>
    /// 磁盘清理设置
    /// </summary>
    public CleanupSettings Cleanup { get; set; } = new CleanupSettings();

    /// <summary>
    /// An instance made this way has no path manager, so it has no file path to load from or save
    /// to.
    /// </summary>
    public SaveSettings() { }

    public SaveSettings(Raynova.Baselib.Module.PathManager pathManager) : base(pathManager) { }

    protected override string FileName => "savesettings.json";

    /// <summary>
    /// 生成保存缓冲的配置快照（各类别配置复制一份，之后改设置不影响快照）。
    /// </summary>
    public SaveBufferConfig ToBufferConfig()
    {
        // BufferMb << 20 multiplies by 1,048,576, so the default 512 MB gives 536,870,912 bytes.
        // Each category is copied field by field, taking weight and JPEG quality, so the snapshot
        // shares no category object with these settings.
        return new SaveBufferConfig
        {
            Enabled = Enabled,
            BytesBudget = BufferMb << 20,
            TakeWaitMs = TakeWaitMs,
            StatsLogIntervalSec = StatsLogIntervalSec,
            Ng = new SaveCategoryConfig { Weight = Ng.Weight, JpegQuality = Ng.JpegQuality },
            Ok = new SaveCategoryConfig { Weight = Ok.Weight, JpegQuality = Ok.JpegQuality },
            Full = new SaveCategoryConfig { Weight = Full.Weight, JpegQuality = Full.JpegQuality },
        };
    }
}
