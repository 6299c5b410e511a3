namespace Raynova.Baselib.Model.TrayInfo;

/// <summary>
/// 由托盘基准图测得的穴位网格（像素）
/// </summary>
public class TemplateInfo(int gridCols, int gridRows, int diameter, double pitchX, double pitchY, double unitPixelSize)
{
    /// <summary>
    /// 列数
    /// </summary>
    public int GridCols { get; } = gridCols;

    /// <summary>
    /// 行数
    /// </summary>
    public int GridRows { get; } = gridRows;

    /// <summary>
    /// 穴位平均直径（像素），未检测到穴位时为 0
    /// </summary>
    public int Diameter { get; } = diameter;

    /// <summary>
    /// 同排相邻穴位的水平间距（像素）
    /// </summary>
    public double PitchX { get; } = pitchX;

    /// <summary>
    /// 相邻两排的垂直间距（像素）
    /// </summary>
    public double PitchY { get; } = pitchY;

    /// <summary>
    /// 每像素的物方尺寸（mm/像素）
    /// </summary>
    public double UnitPixelSize { get; } = unitPixelSize;
}
