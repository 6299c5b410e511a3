/*
 * Turns a YOLO detection result into readable text. It writes one header line with size, count and
 * stage timings, then one indented line per detection.
 */
using System.Text;
using Compunet.YoloSharp.Data;

namespace Raynova.Baselib.Extensions.Ai;

/// <summary>
/// YOLO 结果的文字描述
/// </summary>
public static class YoloResultExtensions
{
    /// <summary>
    /// 多行摘要：图像尺寸、目标数与各阶段耗时，然后每个目标一行（类别、置信度、框）
    /// </summary>
    public static string ToSummaryString(this YoloResult<Detection> result)
    {
        var builder = new StringBuilder();
        builder.Append($"图像 {result.ImageSize.Width}x{result.ImageSize.Height}，目标 {result.Count} 个，")
            .AppendLine($"耗时 预处理 {result.Speed.Preprocess.TotalMilliseconds:F1}ms 推理 {result.Speed.Inference.TotalMilliseconds:F1}ms 后处理 {result.Speed.Postprocess.TotalMilliseconds:F1}ms");
        foreach (var detection in result)
        {
            var b = detection.Bounds;
            // Confidence prints with three decimals, e.g. 0.91234 becomes 0.912. The box is Bounds
            // as x, y, width, height.
            builder.AppendLine($"  {detection.Name.Name}({detection.Name.Id}) {detection.Confidence:F3} [{b.X},{b.Y},{b.Width},{b.Height}]");
        }

        // TrimEnd drops the newline left by the last AppendLine, so a result with no detections
        // yields the header line alone.
        return builder.ToString().TrimEnd();
    }
}
