/*
 * Plain holder for a frame's fields without the image data. Property names mirror ICameraFrame,
 * but Width and Height are int here and double there, so copying needs a conversion. PixelType and
 * CapturePurpose are extra fields that the frame interface does not expose directly.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 一帧的信息（不含图像数据）
/// </summary>
public class FrameMetadata
{
    public int FrameNum { get; set; }
    public long DevTimeStamp { get; set; }

    /// <summary>
    /// 主机时间戳（μs）
    /// </summary>
    public long HostTimeStamp { get; set; }

    public long FrameLen { get; set; }
    public int SecondCount { get; set; }
    public int CycleCount { get; set; }
    public int CycleOffset { get; set; }
    public double Gain { get; set; }
    public long ExposureTime { get; set; }
    public int AverageBrightness { get; set; }
    public int Red { get; set; }
    public int Green { get; set; }
    public int Blue { get; set; }
    public int FrameCount { get; set; }
    public int TriggerIndex { get; set; }
    public int Input { get; set; }
    public int Output { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int LostPacket { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public PixelType PixelType { get; set; }
    public CapturePurpose CapturePurpose { get; set; }
}
