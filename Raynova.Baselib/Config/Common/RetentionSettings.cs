namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 图像保留期
/// </summary>
public class RetentionSettings
{
    /// <summary>
    /// 全图保留小时数
    /// </summary>
    public int Full { get; set; } = 24;

    /// <summary>
    /// OK 图保留天数
    /// </summary>
    public int Ok { get; set; } = 7;

    /// <summary>
    /// NG 图保留天数
    /// </summary>
    public int Ng { get; set; } = 30;
}
