/*
 * Gives the library's ISdkSystem interface over the SDK's static SDKSystem calls. It covers
 * version lookup, reinitialisation and shutdown, and passes device enumeration, lookup and access
 * checks on to the injected ICameraEnumerator. Initialization and shutdown failures are logged and
 * thrown.
 */
using Raynova.Baselib.Enums.Core;
using ObveTor.Core.Enums.Hik;
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Devices;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康SDK系统
/// </summary>
public class HikSdkSystem : ISdkSystem
{
    private readonly ICameraEnumerator _cameraEnumerator;

    /// <summary>
    /// 构造函数
    /// </summary>
    public HikSdkSystem(ICameraEnumerator cameraEnumerator)
    {
        _cameraEnumerator = cameraEnumerator;
    }

    /// <summary>
    ///     获取SDK版本
    /// </summary>
    /// <returns></returns>
    public string GetSdkVersion()
    {
        return SDKSystem.GetSDKVersion();
    }

    /// <summary>
    ///     初始化SDK,内部包括先关闭再打开
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public void Initialize()
    {
        // The result of this Finalize call is only logged, so a failed or redundant shutdown does
        // not stop the Initialize that follows.
        var nRet = BaseEnum.OfValue<HikReturnCode>(SDKSystem.Finalize());
        Logger.Information("海康SDK重置: " + nRet?.Desc);

        nRet = BaseEnum.OfValue<HikReturnCode>(SDKSystem.Initialize());
        // Codes are compared as enum instances. The null-conditional accesses keep logging and the
        // message working if the code lookup yields null.
        if (nRet != HikReturnCode.Ok)
        {
            Logger.Error($"海康SDK初始化失败: [{nRet?.Value}]{nRet?.Desc}");
            throw new Exception("海康SDK初始化失败: " + nRet?.Desc);
        }
    }

    /// <summary>
    /// 只终止SDK，不重新打开
    /// </summary>
    /// <exception cref="Exception"></exception>
    public void SdkFinalize()
    {
        var nRet = BaseEnum.OfValue<HikReturnCode>(SDKSystem.Finalize());
        // Only a successful finalize returns quietly; any other code is logged and thrown.
        if (nRet == HikReturnCode.Ok) return;
        
        Logger.Error($"海康SDK终止失败: [{nRet?.Value}]{nRet?.Desc}");
        throw new Exception("海康SDK终止失败: " + nRet?.Desc);
    }
    
    /// <summary>
    ///     枚举设备
    /// </summary>
    /// <returns></returns>
    public List<IBaseDeviceInfo> EnumDevices(TransportLayerType layerType)
    {
        // Enumeration, lookup and access checks all run in the enumerator, which this class does
        // not wrap further.
        return _cameraEnumerator.EnumDevices(layerType);
    }

    /// <summary>
    ///     查找设备
    /// </summary>
    /// <param name="transportLayerType">传输层类型</param>
    /// <param name="serialNumber">序列号</param>
    /// <returns></returns>
    public IBaseDeviceInfo FindDevice(TransportLayerType transportLayerType, string serialNumber)
    {
        return _cameraEnumerator.FindDevice(transportLayerType, serialNumber);
    }

    /// <summary>
    ///     设备是否可以获取
    /// </summary>
    /// <param name="deviceInfo">海康设备信息</param>
    /// <param name="accessMode">访问模式</param>
    /// <returns></returns>
    public bool IsDeviceAccessible(IBaseDeviceInfo deviceInfo, CameraAccessMode accessMode)
    {
        return _cameraEnumerator.IsDeviceAccessible(deviceInfo, accessMode);
    }
}
