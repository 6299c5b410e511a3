namespace Raynova.Baselib.Extensions.Images;

/// <summary>
/// 检测框格式转换
/// </summary>
public static class RectangleExtensions
{
    /// <summary>
    /// 中心点格式 (cx, cy, w, h) 转为左上角格式 (x, y, w, h)
    /// </summary>
    public static (float X, float Y, float Width, float Height) CenterToTopLeft(
        this (float CenterX, float CenterY, float Width, float Height) box)
    {
        return (box.CenterX - box.Width / 2f, box.CenterY - box.Height / 2f, box.Width, box.Height);
    }
}
