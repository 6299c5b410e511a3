using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Messaging.Messages.Camera;

namespace Raynova.Baselib.Messaging.Messages.Inspect;

/// <summary>
/// 检测取图消息：孔位一面的照片
/// </summary>
public class InspectionTakePhotoGrabbedMessage(int cameraId, byte[] image) : PhotoCapturedMessageBase(cameraId, image)
{
    /// <summary>
    /// 托盘id
    /// </summary>
    public string TrayId { get; set; } = string.Empty;

    /// <summary>
    /// 孔位序号
    /// </summary>
    public int WorkpieceIndex { get; set; }

    /// <summary>
    /// 正反面
    /// </summary>
    public SurfaceType SurfaceType { get; set; } = SurfaceType.Front;
}
