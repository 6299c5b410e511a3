using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;

namespace Raynova.Baselib.Messaging.Messages.Camera;

/// <summary>
/// 相机取到一帧的消息基类，子类按采集目的区分
/// </summary>
public abstract class PhotoCapturedMessageBase : MessageBase
{
    protected PhotoCapturedMessageBase(int cameraId, byte[] image)
    {
        CameraId = cameraId;
        Image = image;
    }

    /// <summary>
    /// 相机编号
    /// </summary>
    public int CameraId { get; }

    /// <summary>
    /// 图像数据
    /// </summary>
    public byte[] Image { get; }

    /// <summary>
    /// 帧号
    /// </summary>
    public int FrameNum { get; set; }

    /// <summary>
    /// 触发序号
    /// </summary>
    public int TriggerIndex { get; set; }

    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    public long ExposureTime { get; set; }

    /// <summary>
    /// 增益
    /// </summary>
    public double Gain { get; set; }

    /// <summary>
    /// 平均亮度
    /// </summary>
    public int AverageBrightness { get; set; }

    /// <summary>
    /// 图像宽
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 图像高
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// 图像数据长度（字节）
    /// </summary>
    public int FrameLength { get; set; }

    /// <summary>
    /// 像素格式
    /// </summary>
    public PixelType PixelType { get; set; }

    /// <summary>
    /// 与上一帧的间隔，首帧为 0
    /// </summary>
    public TimeSpan TakePhotoTime { get; set; }
}
