/*
 * Lists devices from the SDK for a transport layer, keeps those whose model name starts with one
 * of five prefixes and converts them to the library's device info type. FindDevice enumerates
 * again on every call, and the access check is passed straight to the SDK.
 */
using ObveTor.Core.Enums.Hik;
using ObveTor.Core.Extensions.Hik;
using MvCameraControl;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Devices;

namespace ObveTor.Core.Cameras.Hik;

public class HikCameraEnumerator : ICameraEnumerator
{
    /// <summary>
    /// 获取相机设备列表
    /// </summary>
    /// <param name="layerType">采集传输层类型</param>
    /// <returns></returns>
    public List<IBaseDeviceInfo> EnumDevices(TransportLayerType layerType)
    {
        var result = DeviceEnumerator.EnumDevices(
            layerType.ToMv(),
            out var allDevices
        );


        // 判断返回结果
        var returnCode = BaseEnum.OfValue<HikReturnCode>(result);
        // A failed enumeration returns an empty list instead of throwing, so callers cannot tell
        // it apart from no cameras being found.
        if (returnCode != HikReturnCode.Ok)
        {
            Logger.Error($"查找相机失败: [{returnCode?.Value}]{returnCode?.Desc}");
            return [];
        }

        if (allDevices.Count > 0)
        {
            var cameraDevices = FilterCameras(allDevices);
            Logger.Information($"找到的相机数: {cameraDevices.Count}");

            return cameraDevices;
        }

        Logger.Warning("没找到设备");

        return [];
    }

    public IBaseDeviceInfo? FindDevice(TransportLayerType transportLayerType, string serialNumber)
    {
        var cameraDevices = EnumDevices(transportLayerType);

        // Returns the first device whose serial matches exactly; null when none matches or when
        // enumeration failed.
        return cameraDevices.FirstOrDefault(d => d.SerialNumber == serialNumber);
    }

    public bool IsDeviceAccessible(IBaseDeviceInfo deviceInfo, CameraAccessMode accessMode)
    {
        return DeviceEnumerator.IsDeviceAccessible(deviceInfo.ToMv(), accessMode.ToMv());
    }


    #region 私有

    private static List<IBaseDeviceInfo> FilterCameras(List<IDeviceInfo> allDevices)
    {
        return allDevices
            .Where(dev =>
            {
                // A null model name is treated as empty, so it matches no prefix and the device is
                // dropped.
                var modelName = dev.ModelName ?? "";
                return modelName.StartsWith("MV-CH") ||
                       modelName.StartsWith("MV-CE") ||
                       modelName.StartsWith("MV-CA") ||
                       modelName.StartsWith("MV-CS") ||
                       modelName.StartsWith("MV-GL");
            })
            .Select(dev => dev.ToRaynova())
            .ToList();
    }

    #endregion
}
