using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Devices;
using System.ComponentModel;
using ObveTor.Core.Extensions.Hik;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康设备基本信息
/// </summary>
public class HikDeviceInfo : IBaseDeviceInfo
{
    #region Constructors

    /// <summary>
    ///     构造函数
    /// </summary>
    /// <param name="deviceInfo">mv原始device信息</param>
    public HikDeviceInfo(IDeviceInfo deviceInfo)
    {
        // The wrapped SDK object is stored as given and can be null; the read-only properties
        // below use null-conditional access, so they yield null rather than throw, and
        // SerialNumber falls back to an empty string.
        this.DeviceInfo = deviceInfo;
        // Network fields start as empty strings instead of null; this class never fills them, so
        // callers must set them after construction.
        Gateway = string.Empty;
        IpAddress = string.Empty;
        SubnetMask = string.Empty;
    }

    #endregion

    #region Properties

    /// <summary>
    ///     海康原始设备信息
    /// </summary>
    public IDeviceInfo DeviceInfo { get; }

    /// <summary>
    ///     传输层类型
    /// </summary>
    public TransportLayerType TransportLayerType => DeviceInfo?.TLayerType.ToRaynova();

    /// <summary>
    ///     品牌
    /// </summary>
    public CameraBrand Brand => CameraBrand.OfCode<CameraBrand>(DeviceInfo?.ManufacturerName);

    /// <summary>
    ///     型号
    /// </summary>
    public string Model => DeviceInfo?.ModelName;

    /// <summary>
    ///     网关
    /// </summary>
    public string Gateway { get; set; }

    /// <summary>
    ///     设备固件版本
    /// </summary>
    [Description("设备版本"), Browsable(true), ReadOnly(true)]
    public string DeviceVersion => DeviceInfo?.DeviceVersion;

    /// <summary>
    ///     序列号
    /// </summary>
    public string SerialNumber => DeviceInfo?.SerialNumber ?? string.Empty;

    /// <summary>
    ///     名称
    /// </summary>
    [Description("名称"), Category("设备信息"), ReadOnly(true), Browsable(true)]
    public string Name => DeviceInfo?.UserDefinedName;

    /// <summary>
    ///     IP地址
    /// </summary>
    public string IpAddress { get; set; }

    /// <summary>
    ///     子网掩码
    /// </summary>
    public string SubnetMask { get; set; }

    /// <summary>
    /// 设备类型
    /// </summary>
    public string DeviceType => DeviceInfo?.DevTypeInfo.ToString();

    #endregion
}
