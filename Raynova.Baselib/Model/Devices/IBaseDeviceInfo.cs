/*
 * Identity and network settings of a discovered camera. Gateway, IP address and subnet mask are
 * writable; the other fields are read-only.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Devices;

/// <summary>
/// 设备基本信息
/// </summary>
public interface IBaseDeviceInfo
{
    TransportLayerType TransportLayerType { get; }
    CameraBrand Brand { get; }
    string Model { get; }
    string Gateway { get; set; }
    string DeviceVersion { get; }
    string SerialNumber { get; }
    string Name { get; }
    string IpAddress { get; set; }
    string SubnetMask { get; set; }
    string DeviceType { get; }
}
