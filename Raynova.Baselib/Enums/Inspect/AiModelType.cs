/*
 * Smart enum of the AI models; each code also serves as the model-parameter key and as the model
 * file prefix.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Inspect;

/// <summary>
/// AI 模型类型：编码即 AiSettings.ModelParameters 的键，也是模型文件名的前缀
/// </summary>
public class AiModelType : BaseEnum
{
    public static readonly AiModelType DalrezaSingleDetectFront = new("DalrezaSingleDetectFront", 0, "正面缺陷检测");
    public static readonly AiModelType DalrezaSingleDetectBack = new("DalrezaSingleDetectBack", 1, "反面缺陷检测");
    public static readonly AiModelType CircleCutFront = new("CircleCutFront", 2, "正面中心圆裁切");
    public static readonly AiModelType CircleCutBack = new("CircleCutBack", 3, "反面中心圆裁切");
    public static readonly AiModelType TrayTemplateInfo = new("TrayTemplateInfo", 4, "托盘模板信息");

    private AiModelType(string code, int value, string desc) : base(code, value, desc) { }

    /// <summary>
    /// 模型文件名：&lt;编码&gt;_&lt;版本&gt;.onnx，未设版本时为 &lt;编码&gt;.onnx
    /// </summary>
    public string ModelFilename(string version)
    {
        // For example, CircleCutFront with version 2 gives CircleCutFront_2.onnx, and an empty or
        // null version gives CircleCutFront.onnx.
        return string.IsNullOrEmpty(version) ? $"{Code}.onnx" : $"{Code}_{version}.onnx";
    }
}
