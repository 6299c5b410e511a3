// Stand-in for the Hikrobot camera SDK (MvCameraControl): the stream grabber interface.
namespace MvCameraControl;

/// <summary>
/// 取流：帧经 FrameGrabedEvent 回调送出，同时放入缓存供 GetImageBuffer 主动取
/// </summary>
public interface IStreamGrabber
{
    event EventHandler<FrameGrabbedEventArgs> FrameGrabedEvent;
    event EventHandler<StreamExceptionEventArgs> StreamExceptionEvent;
    int SetImageNodeNum(uint num);
    int SetOutputQueueSize(uint size);
    int GetValidImageNum(out uint num);
    int StartGrabbing();
    int StartGrabbing(StreamGrabStrategy strategy);
    int StopGrabbing();
    int GetImageBuffer(uint timeoutMs, out IFrameOut frame);
    int FreeImageBuffer(IFrameOut frame);
    int ClearImageBuffer();
}
