// Stand-in for the Hikrobot camera SDK (MvCameraControl): cameras are the subfolders of the folder
// named by the environment variable MVS_SIM_DIR, folder name = serial number, all GigE.
namespace MvCameraControl;

/// <summary>
/// 设备枚举
/// </summary>
public static class DeviceEnumerator
{
    /// <summary>
    /// 枚举指定传输层的设备，按序列号排序；MVS_SIM_DIR 未设置或不存在时没有设备
    /// </summary>
    public static int EnumDevices(DeviceTLayerType layerType, out List<IDeviceInfo> devices)
    {
        devices = [];
        if (!SDKSystem.IsInitialized)
            return ErrorCode.CallOrder;
        if ((layerType & DeviceTLayerType.MvGigEDevice) == 0)
            return ErrorCode.Ok;

        var root = Environment.GetEnvironmentVariable("MVS_SIM_DIR");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return ErrorCode.Ok;

        devices.AddRange(Directory.GetDirectories(root)
            .OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => new SimDeviceInfo(d)));
        return ErrorCode.Ok;
    }

    /// <summary>
    /// 设备是否未被其他实例打开（Monitor 模式总可访问）
    /// </summary>
    public static bool IsDeviceAccessible(IDeviceInfo deviceInfo, DeviceAccessMode accessMode)
    {
        if (deviceInfo is not SimDeviceInfo info || !Directory.Exists(info.Folder))
            return false;
        return accessMode == DeviceAccessMode.MV_ACCESS_Monitor || !SimDevice.IsHeld(info.SerialNumber);
    }
}

/// <summary>
/// 设备创建
/// </summary>
public static class DeviceFactory
{
    /// <summary>
    /// 为枚举到的设备创建实例；不是本 SDK 枚举出的设备返回 null
    /// </summary>
    public static IDevice? CreateDevice(IDeviceInfo? deviceInfo)
    {
        return deviceInfo is SimDeviceInfo info ? new SimDevice(info) : null;
    }
}
