/*
 * Pairs a grabbed frame with the capture purpose it was taken for.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 取到一帧的事件参数
/// </summary>
public interface IFrameGrabbedEventArgs
{
    ICameraFrame CameraFrame { get; }
    CapturePurpose CapturePurpose { get; }
}
