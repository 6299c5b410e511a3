/*
 * A grabbed frame's chunk values plus its image. ICamera requires frames obtained through
 * GetImageBufferAsync to be handed back to FreeImageBufferAsync.
 */
namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机的一帧：图像与帧信息
/// </summary>
public interface ICameraFrame : IDisposable
{
    /// <summary>
    /// Width and Height are double here, while IImageBase reports uint and FrameMetadata uses int.
    /// </summary>
    double Width { get; }
    double Height { get; }
    int FrameNum { get; }
    long DevTimeStamp { get; }

    /// <summary>
    /// 主机时间戳（μs）
    /// </summary>
    long HostTimeStamp { get; }

    /// <summary>
    /// 图像数据长度（字节）
    /// </summary>
    long FrameLen { get; }

    int SecondCount { get; }
    int CycleCount { get; }
    int CycleOffset { get; }
    double Gain { get; }
    long ExposureTime { get; }
    int AverageBrightness { get; }
    int Red { get; }
    int Green { get; }
    int Blue { get; }
    int FrameCount { get; }
    int TriggerIndex { get; }
    int Input { get; }
    int Output { get; }
    int OffsetX { get; }
    int OffsetY { get; }
    int LostPacket { get; }
    IImageBase Image { get; }
}
