/*
 * Image buffer exposed both as a native pointer and as a managed byte array, with its dimensions,
 * pixel format and size.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机图像
/// </summary>
public interface IImageBase : ICloneable, IDisposable
{
    nint PixelDataPtr { get; }
    byte[] PixelData { get; }
    uint Width { get; }
    uint Height { get; }
    PixelType PixelType { get; }
    ulong ImageSize { get; }
}
