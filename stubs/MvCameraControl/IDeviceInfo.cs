// Stand-in for the Hikrobot camera SDK (MvCameraControl): device information.
namespace MvCameraControl;

/// <summary>
/// 设备信息
/// </summary>
public interface IDeviceInfo
{
    DeviceTLayerType TLayerType { get; }
    string ManufacturerName { get; }
    string ModelName { get; }
    string SerialNumber { get; }
    string DeviceVersion { get; }
    string UserDefinedName { get; }

    /// <summary>
    /// 设备类别：1 为面阵相机
    /// </summary>
    uint DevTypeInfo { get; }
}

/// <summary>
/// 一个相机文件夹的设备信息
/// </summary>
internal sealed class SimDeviceInfo(string folder) : IDeviceInfo
{
    public string Folder { get; } = folder;
    public DeviceTLayerType TLayerType => DeviceTLayerType.MvGigEDevice;
    public string ManufacturerName => "Hikrobot";
    public string ModelName => "MV-CS050-10GM";
    public string SerialNumber => Path.GetFileName(Folder);
    public string DeviceVersion => "V1.0.0 stand-in";
    public string UserDefinedName => string.Empty;
    public uint DevTypeInfo => 1;
}
