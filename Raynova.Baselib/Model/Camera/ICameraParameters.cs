/*
 * Asynchronous access to a camera's settings: one setter per setting, a full read into
 * CameraParameter, and control calls for the software trigger, acquisition stop and the frame
 * counter. Cache is settable, so a caller can replace the whole snapshot at once.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机参数读写，Cache 保存最近一次写入或读出的值
/// </summary>
public interface ICameraParameters : IDisposable
{
    CameraParameter Cache { get; set; }
    Task SetExposureTimeAsync(long exposureTime);
    Task SetTriggerFilterAsync(int filter);
    Task SetAcquisitionModeAsync(AcquisitionMode mode);
    Task SetPixelTypeAsync(PixelType type);
    Task SetExposureAutoModeAsync(ExposureAutoMode mode);
    Task SetTriggerModeAsync(TriggerMode mode);
    Task SetTriggerSourceAsync(TriggerSource source);
    Task SetAcquisitionFrameRateEnableAsync(bool enable);
    Task SetAcquisitionFrameRateAsync(double frameRate);
    Task SetPacketSizeAsync(int size);
    Task SetHeartbeatTimeoutAsync(int timeout);
    Task<CameraParameter> ReadAllParametersAsync();
    Task TriggerSoftwareAsync();
    Task SetAcquisitionStopAsync();
    Task InitFrameCounterAsync();
    Task ResetFrameCounterAsync();
}
