namespace Raynova.Baselib.Model.Optics;

/// <summary>
/// 相机元数据：写入图像 EXIF 的相机与镜头信息
/// </summary>
public class CameraMetaData
{
    /// <summary>
    /// 相机品牌
    /// </summary>
    public string CameraBrand { get; set; }

    /// <summary>
    /// 相机型号
    /// </summary>
    public string CameraModel { get; set; }

    /// <summary>
    /// 镜头品牌
    /// </summary>
    public string LensBrand { get; set; }

    /// <summary>
    /// 镜头型号
    /// </summary>
    public string LensModel { get; set; }

    /// <summary>
    /// 相机序列号
    /// </summary>
    public string CameraSn { get; set; }

    /// <summary>
    /// 曝光时间（微秒）
    /// </summary>
    public double ExposureTime { get; set; }

    /// <summary>
    /// 拍摄时间
    /// </summary>
    public DateTime CaptureDate { get; set; }

    /// <summary>
    /// 焦距（毫米）
    /// </summary>
    public double FocalLength { get; set; }

    /// <summary>
    /// 光圈值
    /// </summary>
    public double Aperture { get; set; }

    /// <summary>
    /// ISO 感光度
    /// </summary>
    public int Iso { get; set; }

    /// <summary>
    /// 物距（毫米）
    /// </summary>
    public double ObjectDistance { get; set; }
}
