using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;

namespace Raynova.Baselib.Messaging.Messages.Camera;

/// <summary>
/// 截图消息：把一帧图像保存为截图文件
/// </summary>
public class SnapshotMessage : MessageBase
{
    /// <summary>
    /// 相机编号
    /// </summary>
    public int CameraId { get; set; }

    /// <summary>
    /// 图像数据
    /// </summary>
    public byte[]? Image { get; set; }

    /// <summary>
    /// 像素格式
    /// </summary>
    public PixelType PixelType { get; set; }

    /// <summary>
    /// 图像宽
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 图像高
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// 是否只保存 ROI（图像中心的圆形区域）
    /// </summary>
    public bool IsRoi { get; set; }
}
