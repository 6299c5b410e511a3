namespace Raynova.Baselib.Config.Ai;

/// <summary>
/// 模型公共设置：预处理后端、归一化参数与预热次数
/// </summary>
public class ModelSettings
{
    /// <summary>
    /// 预处理后端："CPU" 或 "GPU"（OpenCL）
    /// </summary>
    public string Preprocess { get; set; } = "CPU";

    /// <summary>
    /// 各通道均值（R、G、B，缩放到 0~1 之后）
    /// </summary>
    public float[] Mean { get; set; } = [0f, 0f, 0f];

    /// <summary>
    /// 各通道标准差（R、G、B）
    /// </summary>
    public float[] Std { get; set; } = [1f, 1f, 1f];

    /// <summary>
    /// 预热时的推理次数
    /// </summary>
    public int WarmupIterations { get; set; } = 1;

    /// <summary>
    /// 校验：均值与标准差各三个值且标准差不为 0，预热次数不为负
    /// </summary>
    public void Validate()
    {
        if (Mean is not { Length: 3 } || Std is not { Length: 3 })
            throw new ArgumentException("BaseFrame.Mean 与 BaseFrame.Std 须各有三个值");
        if (Std.Any(s => s == 0))
            throw new ArgumentException("BaseFrame.Std 不能为 0");
        if (WarmupIterations < 0)
            throw new ArgumentException("BaseFrame.WarmupIterations 不能为负");
    }
}
