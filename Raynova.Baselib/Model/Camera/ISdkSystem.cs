using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Devices;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机 SDK
/// </summary>
public interface ISdkSystem
{
    string GetSdkVersion();

    /// <summary>
    /// 初始化 SDK，失败时抛出
    /// </summary>
    void Initialize();

    /// <summary>
    /// 终止 SDK，失败时抛出
    /// </summary>
    void SdkFinalize();

    List<IBaseDeviceInfo> EnumDevices(TransportLayerType layerType);

    IBaseDeviceInfo FindDevice(TransportLayerType transportLayerType, string serialNumber);

    bool IsDeviceAccessible(IBaseDeviceInfo deviceInfo, CameraAccessMode accessMode);
}
