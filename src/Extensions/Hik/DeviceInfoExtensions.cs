using ObveTor.Core.Cameras.Hik;
using MvCameraControl;
using Raynova.Baselib.Model.Devices;

namespace ObveTor.Core.Extensions.Hik;

public static class DeviceInfoExtensions
{
    /// <summary>
    /// 将海康 SDK 的 <see cref="IDeviceInfo"/> 包装为
    /// Raynova 通用接口 <see cref="IBaseDeviceInfo"/>。
    /// 不创建新设备，只包装已有对象。
    /// </summary>
    public static IBaseDeviceInfo ToRaynova(this IDeviceInfo deviceInfo)
    {
        // Null is rejected here so that HikDeviceInfo is never built around a null device.
        if (deviceInfo is null)
            throw new ArgumentNullException(nameof(deviceInfo), "IDeviceInfo 不能为 null。");

        return new HikDeviceInfo(deviceInfo);
    }

    /// <summary>
    /// 从 Raynova 的 <see cref="IBaseDeviceInfo"/> 中解包出原始的
    /// 海康 SDK <see cref="IDeviceInfo"/>。
    /// </summary>
    public static IDeviceInfo? ToMv(this IBaseDeviceInfo deviceInfo)
    {
        if (deviceInfo is null)
            throw new ArgumentNullException(nameof(deviceInfo), "DeviceInfo 不能为 null。");

        // Null input throws, but a non-Hik IBaseDeviceInfo returns null, so callers must check the
        // result.
        return (deviceInfo as HikDeviceInfo)?.DeviceInfo;
    }
}
