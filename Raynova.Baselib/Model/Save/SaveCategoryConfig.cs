namespace Raynova.Baselib.Model.Save;

/// <summary>
/// 单个保存类别的配置
/// </summary>
public class SaveCategoryConfig
{
    /// <summary>
    /// 采样权重：1 全存，0 不存，其间按概率采样
    /// </summary>
    public double Weight { get; set; } = 1.0;

    /// <summary>
    /// JPEG 编码质量（1-100）
    /// </summary>
    public int JpegQuality { get; set; } = 90;
}
