/*
 * Derives circle measurements from YOLO detection boxes in pixel coordinates. It provides the
 * average diameter, the box centers for pitch calculation, and the detection closest to the image
 * center within a radius. Each method reads only Bounds and ImageSize.
 */
using Compunet.YoloSharp.Data;
using SixLabors.ImageSharp;

namespace Raynova.Baselib.Utils.Inspection;

/// <summary>
/// 圆（穴位、工件）检测结果的计算
/// </summary>
public static class CircleDetectUtils
{
    /// <summary>
    /// 检测框宽高均值的平均，即圆的平均直径（像素）；没有检测结果时为 0
    /// </summary>
    public static double CalculateAverageDiameter(YoloResult<Detection> detections)
    {
        // Example: boxes 40×42 and 38×40 give diameters 41 and 39, so the average is 40.
        return detections.Count == 0 ? 0 : detections.Average(d => (d.Bounds.Width + d.Bounds.Height) / 2.0);
    }

    /// <summary>
    /// 各检测框的中心点
    /// </summary>
    public static List<PointF> GetCenterPoints(YoloResult<Detection> detections)
    {
        return detections.Select(d => new PointF(d.Bounds.X + d.Bounds.Width / 2f, d.Bounds.Y + d.Bounds.Height / 2f))
            .ToList();
    }

    /// <summary>
    /// 中心离图像中心最近、且距离不超过 filterDiameter 像素的检测；没有时为 null
    /// </summary>
    public static Detection? FindCenteredDetection(YoloResult<Detection> detections, double filterDiameter)
    {
        // Example: a 640×480 image has its center at (320, 240). A box at X 300, Y 220 with size
        // 40×40 has the same center, so its distance is 0.
        var centerX = detections.ImageSize.Width / 2.0;
        var centerY = detections.ImageSize.Height / 2.0;
        Detection? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var detection in detections)
        {
            var dx = detection.Bounds.X + detection.Bounds.Width / 2.0 - centerX;
            var dy = detection.Bounds.Y + detection.Bounds.Height / 2.0 - centerY;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // The strict less-than keeps the first detection found when two are equally close; a
            // distance exactly equal to filterDiameter still qualifies.
            if (distance <= filterDiameter && distance < nearestDistance)
            {
                nearest = detection;
                nearestDistance = distance;
            }
        }

        return nearest;
    }
}
