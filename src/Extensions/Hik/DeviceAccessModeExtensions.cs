using MvCameraControl;
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Extensions.Hik;

public static class DeviceAccessModeExtensions
{
    /// <summary>
    /// 将 Raynova 的 <see cref="CameraAccessMode"/> 枚举值转换为海康 SDK 的
    /// <see cref="DeviceAccessMode"/> 枚举值。
    /// 支持的转换：
    /// Exclusive             → Exclusive
    /// ExclusiveWithSwitch   → ExclusiveWithSwitch
    /// Control               → Control
    /// ControlWithSwitch     → ControlWithSwitch
    /// </summary>
    public static DeviceAccessMode ToMv(this CameraAccessMode cameraAccessMode)
    {
        // A null mode fails here with ArgumentNullException before its Code is read.
        if (cameraAccessMode is null)
            throw new ArgumentNullException(nameof(cameraAccessMode), "CameraAccessMode 不能为 null。");

        // Matching is on Code, ordinal and case-sensitive: "exclusive" is not accepted. Any code
        // outside the four listed throws and never falls back to a default.
        return cameraAccessMode.Code switch
        {
            "Exclusive"             => DeviceAccessMode.MV_ACCESS_Exclusive,
            "ExclusiveWithSwitch"   => DeviceAccessMode.MV_ACCESS_ExclusiveWithSwitch,
            "Control"               => DeviceAccessMode.MV_ACCESS_Control,
            "ControlWithSwitch"     => DeviceAccessMode.MV_ACCESS_ControlWithSwitch,
            _ => throw new ArgumentException($"不支持的 CameraAccessMode 代码: {cameraAccessMode.Code}")
        };
    }

    /// <summary>
    /// 将海康 SDK 的 <see cref="DeviceAccessMode"/> 枚举值转换为
    /// Raynova 的 <see cref="CameraAccessMode"/> 枚举值。
    /// 支持的转换：
    /// MV_ACCESS_Exclusive               → Exclusive
    /// MV_ACCESS_ExclusiveWithSwitch     → ExclusiveWithSwitch
    /// MV_ACCESS_Control                 → Control
    /// MV_ACCESS_ControlWithSwitch       → ControlWithSwitch
    /// </summary>
    public static CameraAccessMode? ToRaynova(this DeviceAccessMode deviceAccessMode)
    {
        // The null result covers only the three SDK values listed below. Any value not named in
        // the switch throws, so callers must handle both null and an exception.
        return deviceAccessMode switch
        {
            DeviceAccessMode.MV_ACCESS_Exclusive            => CameraAccessMode.Exclusive,
            DeviceAccessMode.MV_ACCESS_ExclusiveWithSwitch  => CameraAccessMode.ExclusiveWithSwitch,
            DeviceAccessMode.MV_ACCESS_Control              => CameraAccessMode.Control,
            DeviceAccessMode.MV_ACCESS_ControlWithSwitch    => CameraAccessMode.ControlWithSwitch,
            // 枚举中还存在未分类的值（MV_ACCESS_ControlSwitch / Undefined / Monitor），
            // 它们在 Raynova 的 CameraAccessMode 中没有对应映射。
            DeviceAccessMode.MV_ACCESS_ControlSwitch        => null,   // 暂无直接映射
            DeviceAccessMode.MV_ACCESS_Undefined            => null,
            DeviceAccessMode.MV_ACCESS_Monitor              => null,
            _ => throw new ArgumentException($"不支持的 DeviceAccessMode 值: {deviceAccessMode}")
        };
    }
}
