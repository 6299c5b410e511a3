// Stand-in for the Hikrobot camera SDK (MvCameraControl): the stream grabber's event args.
namespace MvCameraControl;

/// <summary>
/// 取到一帧；帧只在事件处理期间有效
/// </summary>
public class FrameGrabbedEventArgs(IFrameOut frameOut) : EventArgs
{
    public IFrameOut FrameOut { get; } = frameOut;
}

/// <summary>
/// 取流异常
/// </summary>
public class StreamExceptionEventArgs(StreamExceptionType streamException) : EventArgs
{
    public StreamExceptionType StreamException { get; } = streamException;
}
