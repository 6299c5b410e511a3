/*
 * Two MessageBase messages report camera failures: one for a single lost frame, identified by
 * camera and frame number, and one for a lost stream, each with a reason.
 */
using OpenCvSharp;
using Raynova.Baselib.Messaging.Core;

namespace ObveTor.Core.Messages;
public class CameraFrameLostMessage(int cameraId, int frameNum, string reason) : MessageBase
{
    public int CameraId { get; } = cameraId;
    public int FrameNum { get; } = frameNum;
    public string Reason { get; } = reason;
}

public class CameraStreamLostMessage(int cameraId, string reason) : MessageBase
{
    public int CameraId { get; } = cameraId;
    public string Reason { get; } = reason;
}
