namespace Raynova.Baselib.Config.Ai;

/// <summary>
/// 单个模型的参数：版本（决定模型文件名）、输入尺寸与识别阈值
/// </summary>
public class ModelParameter
{
    /// <summary>
    /// 模型版本，模型文件为 Models/&lt;模型编码&gt;_&lt;版本&gt;.onnx
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// 模型输入边长（正方形输入）
    /// </summary>
    public int ModelInputSize { get; set; } = 640;

    /// <summary>
    /// 置信度阈值，不低于该值的目标保留
    /// </summary>
    public float Confidence { get; set; } = 0.5f;

    /// <summary>
    /// NMS 的 IoU 阈值，同类框重叠超过该值时去掉较弱的框
    /// </summary>
    public float IoU { get; set; } = 0.45f;
}
