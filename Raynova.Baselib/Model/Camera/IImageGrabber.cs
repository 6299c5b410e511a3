/*
 * Per-camera grab control: event registration, capture purpose, buffer node count, start and stop,
 * manual buffer fetch, release and clearing, and the current tray id.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 图像抓取器
/// </summary>
public interface IImageGrabber : IDisposable
{
    bool IsGrabbing { get; }
    int CameraId { get; }
    Task RegisterGrabEventAsync();
    Task UnregisterGrabEventAsync();
    void SetCapturePurpose(CapturePurpose purpose);
    Task<bool> SetImageNodeNumAsync(int num);
    Task StartGrabbingAsync();
    Task StopGrabbingAsync();
    Task<ICameraFrame> GetImageBufferAsync(int timeoutInMs);
    Task FreeImageBufferAsync(ICameraFrame frame);
    Task ClearImageBufferAsync();
    void RefreshTrayId(string trayId);
}
