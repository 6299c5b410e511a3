using OpenCvSharp;
using Raynova.Baselib.Messaging.Core;

namespace ObveTor.Core.Messages;
/// <summary>
/// Reports one dropped frame; FrameNum says which frame.
/// </summary>
public class CameraFrameLostMessage : MessageBase
{
    public int CameraId { get; }
    public int FrameNum { get; }
    public string Reason { get; }
}

/// <summary>
/// Reports a lost whole stream, so it carries no frame number.
/// </summary>
public class CameraStreamLostMessage : MessageBase
{
    public int CameraId { get; }
    public string Reason { get; }
}
