/*
 * Smart enum of detection classes. Model output is mapped either by class name through OfYolo or
 * by model type and class number through OfClassId.
 */
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Inspect;

/// <summary>
/// 检测目标类型：编码即检测结果中的类别名
/// </summary>
public class DefectType : BaseEnum
{
    public static readonly DefectType Circle = new("Circle", 0, "圆（工件）");
    public static readonly DefectType Empty = new("Empty", 1, "空位");
    public static readonly DefectType Dot = new("Dot", 2, "点缺陷");
    public static readonly DefectType Line = new("Line", 3, "线缺陷");
    public static readonly DefectType Damage = new("Damage", 4, "缺损");
    public static readonly DefectType Unknown = new("Unknown", 5, "未知");

    private DefectType(string code, int value, string desc) : base(code, value, desc) { }

    /// <summary>
    /// 检测结果的类型，由其类别名得出；类别名不是已知编码时为 null
    /// </summary>
    public static DefectType? OfYolo(Detection detection)
    {
        // Matches the detection's class name exactly against the declared codes; a name not
        // declared here gives null, not Unknown.
        return OfCode<DefectType>(detection.Name.Name);
    }

    /// <summary>
    /// 模型输出类别号对应的类型：缺陷模型 0 点、1 线、2 缺损；中心圆模型 0 圆、1 空位；模板模型 0 圆；
    /// 其余为 Unknown
    /// </summary>
    public static DefectType OfClassId(AiModelType modelType, int classId)
    {
        // The class table depends on the model. For example, a back defect model with class 1
        // gives Line, a circle-cut model with class 1 gives Empty, and the tray-template model
        // with class 1 falls outside its one-entry table.
        DefectType[] classes;
        if (modelType == AiModelType.DalrezaSingleDetectFront || modelType == AiModelType.DalrezaSingleDetectBack)
            classes = [Dot, Line, Damage];
        else if (modelType == AiModelType.CircleCutFront || modelType == AiModelType.CircleCutBack)
            classes = [Circle, Empty];
        else
            classes = [Circle];

        // A negative or too large class number gives Unknown rather than throwing.
        return classId >= 0 && classId < classes.Length ? classes[classId] : Unknown;
    }
}
