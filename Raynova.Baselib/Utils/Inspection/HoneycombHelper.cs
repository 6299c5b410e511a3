/*
 * Measures a staggered slot grid from detected slot centers. ComputePitch groups the centers into
 * rows by Y, then takes a robust horizontal pitch from in-row gaps and a median vertical pitch
 * from row-to-row offsets. ComputeGridSize turns those pitches and the inner tray size into column
 * and row counts.
 */
using SixLabors.ImageSharp;

namespace Raynova.Baselib.Utils.Inspection;

/// <summary>
/// 蜂窝排列（相邻两排错开半个孔距）的穴位网格计算
/// </summary>
public static class HoneycombHelper
{
    /// <summary>
    /// 由穴位中心求孔距：中心按 Y 分排（与本排首个中心相差不足半个直径为同一排）；
    /// 水平孔距为同排相邻中心间距中与其中位数相差不超过 xTolerance 的平均（缺穴形成的大间距不计），
    /// 垂直孔距为相邻两排平均 Y 之差的中位数。求不出时为 0。
    /// </summary>
    public static (double PitchX, double PitchY) ComputePitch(List<PointF> centers, int diameter, double xTolerance)
    {
        var rows = new List<List<PointF>>();
        foreach (var center in centers.OrderBy(c => c.Y))
        {
            // Each center is compared with the first center of the current row, not the previous
            // one, so gradual drift cannot chain rows together. Example, diameter 40: Y 100, 110
            // and 125 split after 110, because 125-100 = 25 ≥ 20.
            if (rows.Count == 0 || center.Y - rows[^1][0].Y >= diameter / 2.0)
                rows.Add([]);
            rows[^1].Add(center);
        }

        var gapsX = new List<double>();
        foreach (var row in rows)
        {
            var xs = row.Select(c => (double)c.X).Order().ToList();
            for (var i = 1; i < xs.Count; i++)
                gapsX.Add(xs[i] - xs[i - 1]);
        }

        var pitchX = 0.0;
        if (gapsX.Count > 0)
        {
            var median = Median(gapsX);
            // Example: gaps 50, 51, 49 and 100 have median 50.5. With tolerance 5 the 100 gap is
            // dropped and the pitch is 50.
            pitchX = gapsX.Where(g => Math.Abs(g - median) <= xTolerance).Average();
        }

        // Every row holds at least one center by construction, so Average is safe per row.
        var rowYs = rows.Select(r => r.Average(c => (double)c.Y)).ToList();
        var gapsY = new List<double>();
        for (var i = 1; i < rowYs.Count; i++)
            gapsY.Add(rowYs[i] - rowYs[i - 1]);
        var pitchY = gapsY.Count > 0 ? Median(gapsY) : 0;

        return (pitchX, pitchY);
    }

    /// <summary>
    /// 托盘内框（像素）内容纳的列数与行数：内框宽高各除以孔距取整；孔距为 0 时为 0
    /// </summary>
    public static (int GridCols, int GridRows) ComputeGridSize(double innerWidth, double innerHeight, double pitchX,
        double pitchY)
    {
        // The cast truncates toward zero: 1000/49.5 = 20.2 gives 20 columns.
        var cols = pitchX > 0 ? (int)(innerWidth / pitchX) : 0;
        var rows = pitchY > 0 ? (int)(innerHeight / pitchY) : 0;
        return (cols, rows);
    }

    private static double Median(List<double> values)
    {
        var sorted = values.Order().ToList();
        var mid = sorted.Count / 2;
        // Example: an even count such as 3, 5, 7, 9 averages the middle two values, giving 6.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }
}
