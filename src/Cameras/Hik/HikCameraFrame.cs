/*
 * Wraps a frame delivered by the MvCameraControl SDK as an ICameraFrame, passing its metadata
 * through explicit casts to the interface's types. Pixel data is exposed by wrapping
 * FrameOut.Image in a new HikImageBase on every read, and Dispose releases the wrapped frame.
 */
using Raynova.Baselib.Model.Camera;
using MvCameraControl;
using ObveTor.Core.Cameras.Hik;
using OpenCvSharp;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ObveTor.Core.Cameras.Hik;

public class HikCameraFrame : ICameraFrame
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="frameOut">frame output</param>
    public HikCameraFrame(IFrameOut frameOut)
    {
        FrameOut = frameOut;
    }

    public IFrameOut FrameOut { get; }
    /// <summary>
    /// Width and Height each read Image, which builds a fresh HikImageBase, so reading both creates
    /// two wrappers.
    /// </summary>
    public double Width => Image.Width;
    public double Height => Image.Height;
    public int FrameNum => (int)FrameOut.FrameNum;
    public long DevTimeStamp => (long)FrameOut.DevTimeStamp;
    public long HostTimeStamp => FrameOut.HostTimeStamp;
    public long FrameLen => (long)FrameOut.FrameLen;
    public int SecondCount => (int)FrameOut.SecondCount;
    public int CycleCount => (int)FrameOut.CycleCount;
    public int CycleOffset => (int)FrameOut.CycleOffset;
    public double Gain => FrameOut.Gain;
    public long ExposureTime => (long)FrameOut.ExposureTime;
    public int AverageBrightness => (int)FrameOut.AverageBrightness;
    public int Red => (int)FrameOut.Red;
    public int Green => (int)FrameOut.Green;
    public int Blue => (int)FrameOut.Blue;
    public int FrameCount => (int)FrameOut.FrameCount;
    public int TriggerIndex => (int)FrameOut.TriggerIndex;
    public int Input => (int)FrameOut.Input;
    public int Output => (int)FrameOut.Output;
    public int OffsetX => (int)FrameOut.OffsetX;
    public int OffsetY => (int)FrameOut.OffsetY;
    public int LostPacket => (int)FrameOut.LostPacket;
    /// <summary>
    /// Not cached: each access constructs a new wrapper around the same SDK image.
    /// </summary>
    public IImageBase Image => new HikImageBase(FrameOut.Image);

    public void Dispose()
    {
        // Image wrappers read through FrameOut, so callers should finish with them before
        // disposing this frame.
        FrameOut.Dispose();
    }
}
