using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;

namespace Raynova.Baselib.Messaging.Messages.Camera;

/// <summary>
/// 相机操作消息：浏览、硬触发、软触发采集、软触发一次、停止
/// </summary>
public class CameraOperationMessage : MessageBase
{
    /// <param name="cameraId">相机编号</param>
    /// <param name="cameraOperation">操作</param>
    /// <param name="capturePurpose">采集目的（浏览时）</param>
    /// <param name="exposureTime">曝光时间（μs，触发采集时）</param>
    public CameraOperationMessage(int cameraId, CameraOperation cameraOperation, CapturePurpose capturePurpose,
        long exposureTime)
    {
        CameraId = cameraId;
        CameraOperation = cameraOperation;
        CapturePurpose = capturePurpose;
        ExposureTime = exposureTime;
    }

    /// <summary>
    /// 相机编号
    /// </summary>
    public int CameraId { get; }

    /// <summary>
    /// 操作
    /// </summary>
    public CameraOperation CameraOperation { get; }

    /// <summary>
    /// 采集目的
    /// </summary>
    public CapturePurpose CapturePurpose { get; }

    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    public long ExposureTime { get; }
}
