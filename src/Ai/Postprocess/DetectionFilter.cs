/*
 * Removes detections of the given defect types whose longer side is at most 8 pixels, returning a
 * new list.
 */
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Inspect;

namespace ObveTor.Core.Ai.Postprocess;

/// <summary>
/// 检测结果过滤：去掉指定类型中过小的目标
/// </summary>
public class DetectionFilter
{
    /// <summary>
    /// 长边不超过该像素数的目标视为噪点
    /// </summary>
    private const int TinySize = 8;

    /// <summary>
    /// 去掉类型属于 types 且长边不超过 8 像素的目标，其余原样保留
    /// </summary>
    public List<Detection> ClearTinyDetect(List<Detection> detections, HashSet<DefectType> types)
    {
        // For example, a listed-type 8×3 box is dropped, while 9×3 is kept.
        return detections.Where(d => !(types.Contains(DefectType.OfYolo(d)) &&
                                       Math.Max(d.Bounds.Width, d.Bounds.Height) <= TinySize)).ToList();
    }
}
