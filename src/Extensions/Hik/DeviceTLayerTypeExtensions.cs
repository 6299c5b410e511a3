/*
 * Converts transport-layer types in both directions between the Raynova TransportLayerType,
 * matched by its string Code, and the SDK DeviceTLayerType enum. ToMv throws for null, for
 * IEEE1394 and for any unknown code. ToRaynova folds the virtual and GenTL variants onto the same
 * Raynova value as the plain device. A round trip can therefore change the SDK value:
 * MvVirGigEDevice read back as GigE and passed to ToMv becomes MvGigEDevice.
 */
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Extensions.Hik;

public static class DeviceTLayerTypeExtensions
{
    /// <summary>
    /// 将 Raynova 的 <see cref="TransportLayerType"/> 枚举值转换为海康 SDK 的
    /// <see cref="DeviceTLayerType"/> 枚举值。
    /// IEEE1394 暂不支持转换。
    /// </summary>
    public static DeviceTLayerType ToMv(this TransportLayerType transportLayerType)
    {
        // The guard rejects null before Code is read, so a null TransportLayerType raises
        // ArgumentNullException rather than NullReferenceException.
        if (transportLayerType is null)
            throw new ArgumentNullException(nameof(transportLayerType), "TransportLayerType 不能为 null。");

        // Codes match exactly and case-sensitively, and "USB3V" maps to MvUsbDevice. IEEE1394 has
        // its own arm only to give a specific message, since the default arm would throw as well.
        return transportLayerType.Code switch
        {
            "GigE"         => DeviceTLayerType.MvGigEDevice,
            "USB3V"        => DeviceTLayerType.MvUsbDevice,
            "CameraLink"   => DeviceTLayerType.MvCameraLinkDevice,
            "CXP"          => DeviceTLayerType.MvGenTLCXPDevice,
            "XOF"          => DeviceTLayerType.MvGenTLXoFDevice,
            "IEEE1394"     => throw new ArgumentException("IEEE1394 不支持转换为 DeviceTLayerType。"),
            _ => throw new ArgumentException($"不支持的 TransportLayerType 代码: {transportLayerType.Code}")
        };
    }

    /// <summary>
    /// 将海康 SDK 的 <see cref="DeviceTLayerType"/> 枚举值转换为
    /// Raynova 的 <see cref="TransportLayerType"/> 枚举值。
    /// </summary>
    public static TransportLayerType? ToRaynova(this DeviceTLayerType deviceTLayerType)
    {
        // Several SDK values collapse onto one Raynova value: MvGigEDevice, MvVirGigEDevice and
        // MvGenTLGigEDevice all give GigE. Values without an arm throw ArgumentException.
        return deviceTLayerType switch
        {
            DeviceTLayerType.MvGigEDevice              => TransportLayerType.GigE,
            DeviceTLayerType.MvUsbDevice               => TransportLayerType.Usb3V,
            DeviceTLayerType.MvCameraLinkDevice        => TransportLayerType.CameraLink,
            DeviceTLayerType.MvGenTLCXPDevice          => TransportLayerType.Cxp,
            DeviceTLayerType.MvGenTLXoFDevice          => TransportLayerType.Xof,

            DeviceTLayerType.MvVirGigEDevice           => TransportLayerType.GigE,
            DeviceTLayerType.MvVirUsbDevice            => TransportLayerType.Usb3V,
            DeviceTLayerType.MvGenTLGigEDevice         => TransportLayerType.GigE,
            DeviceTLayerType.MvGenTLCameraLinkDevice   => TransportLayerType.CameraLink,

            _ => throw new ArgumentException($"不支持的 DeviceTLayerType 值: {deviceTLayerType}")
        };
    }
}
