namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 系统信息
/// </summary>
public class SystemInfo
{
    /// <summary>
    /// 图像根目录，相对目录以程序根目录为基准
    /// </summary>
    public string ImageRoot { get; set; } = "Images";

    /// <summary>
    /// 图像格式（扩展名）
    /// </summary>
    public string ImageFormat { get; set; } = "png";
}
