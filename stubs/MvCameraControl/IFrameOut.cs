// Stand-in for the Hikrobot camera SDK (MvCameraControl): a grabbed frame and its image.
using System.Runtime.InteropServices;

namespace MvCameraControl;

/// <summary>
/// 一帧：图像与帧信息
/// </summary>
public interface IFrameOut : IDisposable
{
    uint FrameNum { get; }

    /// <summary>
    /// 设备时间戳（ns，自设备打开起）
    /// </summary>
    ulong DevTimeStamp { get; }

    /// <summary>
    /// 主机时间戳（μs，Unix 时间）
    /// </summary>
    long HostTimeStamp { get; }

    ulong FrameLen { get; }
    uint SecondCount { get; }
    uint CycleCount { get; }
    uint CycleOffset { get; }
    float Gain { get; }

    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    float ExposureTime { get; }

    uint AverageBrightness { get; }
    uint Red { get; }
    uint Green { get; }
    uint Blue { get; }

    /// <summary>
    /// 本次取流的第几帧
    /// </summary>
    uint FrameCount { get; }

    /// <summary>
    /// 本次取流收到的第几个触发
    /// </summary>
    uint TriggerIndex { get; }

    uint Input { get; }
    uint Output { get; }
    uint OffsetX { get; }
    uint OffsetY { get; }
    uint LostPacket { get; }
    IImage Image { get; }
}

/// <summary>
/// 图像
/// </summary>
public interface IImage : ICloneable, IDisposable
{
    nint PixelDataPtr { get; }
    byte[] PixelData { get; }
    uint Width { get; }
    uint Height { get; }
    MvGvspPixelType PixelType { get; }
    ulong ImageSize { get; }
}

/// <summary>
/// Mono8 图像，像素在固定（pinned）数组中，指针在图像存活期间有效
/// </summary>
internal sealed class SimImage : IImage
{
    public SimImage(byte[] pinnedPixels, uint width, uint height)
    {
        PixelData = pinnedPixels;
        Width = width;
        Height = height;
    }

    public nint PixelDataPtr => Marshal.UnsafeAddrOfPinnedArrayElement(PixelData, 0);
    public byte[] PixelData { get; }
    public uint Width { get; }
    public uint Height { get; }
    /// <summary>
    /// Always Mono8 in this stub; the SDK reports the pixel format the camera actually sends.
    /// </summary>
    public MvGvspPixelType PixelType => MvGvspPixelType.PixelType_Gvsp_Mono8;
    public ulong ImageSize => (ulong)PixelData.Length;

    public static byte[] AllocatePinned(int length) => GC.AllocateUninitializedArray<byte>(length, pinned: true);

    public object Clone()
    {
        var copy = AllocatePinned(PixelData.Length);
        PixelData.CopyTo(copy, 0);
        return new SimImage(copy, Width, Height);
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// 一帧；主动取到的帧 Dispose 即交还给取流器
/// </summary>
internal sealed class SimFrameOut : IFrameOut
{
    public SimStreamGrabber? Owner { get; set; }
    public uint FrameNum { get; init; }
    public ulong DevTimeStamp { get; init; }
    public long HostTimeStamp { get; init; }
    public ulong FrameLen => Image.ImageSize;
    public uint SecondCount => 0;
    public uint CycleCount => 0;
    public uint CycleOffset => 0;
    public float Gain { get; init; }
    public float ExposureTime { get; init; }
    public uint AverageBrightness { get; init; }
    public uint Red => 0;
    public uint Green => 0;
    public uint Blue => 0;
    public uint FrameCount { get; init; }
    public uint TriggerIndex { get; init; }
    public uint Input => 0;
    public uint Output => 0;
    public uint OffsetX => 0;
    public uint OffsetY => 0;
    /// <summary>
    /// Always zero here, while the SDK counts the packets lost from the received frame.
    /// </summary>
    public uint LostPacket => 0;
    public required IImage Image { get; init; }

    public SimFrameOut Copy() => new()
    {
        FrameNum = FrameNum, DevTimeStamp = DevTimeStamp, HostTimeStamp = HostTimeStamp, Gain = Gain,
        ExposureTime = ExposureTime, AverageBrightness = AverageBrightness, FrameCount = FrameCount,
        TriggerIndex = TriggerIndex, Image = Image
    };

    public void Dispose() => Owner?.FreeImageBuffer(this);
}
