// Stand-in for the Hikrobot camera SDK (MvCameraControl): the device interfaces its callers use.
namespace MvCameraControl;

/// <summary>
/// 设备；所有返回 int 的调用 0 为成功
/// </summary>
public interface IDevice : IDisposable
{
    bool IsConnected { get; }
    IStreamGrabber StreamGrabber { get; }
    IParameters Parameters { get; }
    int Open(DeviceAccessMode accessMode);
    int Close();
    int EventNotificationOn(string eventName);
    int EventNotificationOff(string eventName);

    /// <summary>
    /// 用升级包升级固件，完成后返回
    /// </summary>
    int LocalUpgrade(string filePath);

    /// <summary>
    /// 升级进度（%）
    /// </summary>
    int GetUpgradeProcess(out uint process);
}

/// <summary>
/// 网口设备
/// </summary>
public interface IGigEDevice : IDevice
{
    /// <summary>
    /// 最佳网络包大小（字节）
    /// </summary>
    int GetOptimalPacketSize(out int packetSize);
}
