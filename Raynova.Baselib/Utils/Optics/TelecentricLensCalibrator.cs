namespace Raynova.Baselib.Utils.Optics;

/// <summary>
/// 远心镜头标定：由放大倍率、传感器尺寸与分辨率换算物方每像素的毫米数。
/// </summary>
public class TelecentricLensCalibrator
{
    /// <param name="magnification">镜头放大倍率</param>
    /// <param name="sensorWidth">传感器宽（mm）</param>
    /// <param name="sensorHeight">传感器高（mm）</param>
    /// <param name="resolutionWidth">水平分辨率（像素）</param>
    /// <param name="resolutionHeight">垂直分辨率（像素）</param>
    public TelecentricLensCalibrator(double magnification, double sensorWidth, double sensorHeight,
        int resolutionWidth, int resolutionHeight)
    {
        // 像元尺寸（传感器上 mm/像素）除以放大倍率得到物方 mm/像素，取水平与垂直的平均
        var pixelX = sensorWidth / resolutionWidth / magnification;
        var pixelY = sensorHeight / resolutionHeight / magnification;
        UnitPixelSize = (pixelX + pixelY) / 2.0;
    }

    /// <summary>
    /// 每像素对应的物方尺寸（mm/像素）
    /// </summary>
    public double UnitPixelSize { get; }

    /// <summary>
    /// 物方尺寸（mm）换算为像素数，四舍五入到整像素。
    /// </summary>
    public int ToPixelSize(double mm)
    {
        return (int)Math.Round(mm / UnitPixelSize);
    }
}
