/*
 * Device discovery on one transport layer: listing devices, looking one up by serial number, and
 * checking access for a given mode.
 */
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Devices;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机枚举
/// </summary>
public interface ICameraEnumerator
{
    List<IBaseDeviceInfo> EnumDevices(TransportLayerType layerType);

    /// <summary>
    /// Unlike ISdkSystem.FindDevice, this result is nullable.
    /// </summary>
    IBaseDeviceInfo? FindDevice(TransportLayerType transportLayerType, string serialNumber);

    bool IsDeviceAccessible(IBaseDeviceInfo deviceInfo, CameraAccessMode accessMode);
}
