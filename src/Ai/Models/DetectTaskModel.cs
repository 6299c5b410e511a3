/*
 * Mutable carrier for one detection request: camera and workpiece identifiers, raw image with
 * pixel format and size, surface and target size, plus a result slot and an awaitable
 * TaskCompletionSource.
 */
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Ai.Models;

public class DetectTaskModel
{
    public int CameraId { get; set; }
    public int WorkpieceIndex { get; set; }
    public byte[] ImageBytes { get; set; }
    public PixelType PixelType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public SurfaceType SurfaceType { get; set; }
    public byte[] WorkpieceImage { get; set; }
    public int TargetSize { get; set; }

    public YoloResult<Detection>? Result { get; set; }
    public TaskCompletionSource<YoloResult<Detection>> Tcs { get; set; }
}
