using Raynova.Baselib.Messaging.Core;

namespace Raynova.Baselib.Messaging.Messages.Inspect;

/// <summary>
/// 相机已就绪，可拍下一张检测照片
/// </summary>
public class InspectionTakePhotoStartMessage(int cameraId, int frameNum) : MessageBase
{
    /// <summary>
    /// 相机编号
    /// </summary>
    public int CameraId { get; } = cameraId;

    /// <summary>
    /// 待拍照的帧号
    /// </summary>
    public int FrameNum { get; } = frameNum;
}
