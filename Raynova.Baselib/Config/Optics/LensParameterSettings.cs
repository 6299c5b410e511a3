using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Config.Optics;

/// <summary>
/// 镜头参数设置
/// </summary>
public class LensParameterSettings
{
    /// <summary>
    /// 镜头品牌
    /// </summary>
    public LensBrand Brand { get; set; }

    /// <summary>
    /// 镜头型号
    /// </summary>
    public string Model { get; set; }

    /// <summary>
    /// 放大倍率
    /// </summary>
    public double Magnification { get; set; }

    /// <summary>
    /// 标称物距（mm）
    /// </summary>
    public double ObjectDistanceNominal { get; set; }

    /// <summary>
    /// 物距扫描起始（mm）
    /// </summary>
    public double ObjectDistanceMin { get; set; }

    /// <summary>
    /// 物距扫描结束（mm）
    /// </summary>
    public double ObjectDistanceMax { get; set; }

    /// <summary>
    /// 物距扫描步进（mm）
    /// </summary>
    public double ObjectDistanceStep { get; set; }

    /// <summary>
    /// 克隆镜头参数
    /// </summary>
    public LensParameterSettings Clone()
    {
        return (LensParameterSettings)MemberwiseClone();
    }
}
