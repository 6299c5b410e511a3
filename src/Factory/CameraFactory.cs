/*
 * Builds the station's camera instances by listing GigE devices through the SDK, then, for each
 * configured id and serial pair, finding the device with that serial, checking its brand and
 * creating the camera through the injected delegate. The result maps station id to camera. A
 * failing entry is logged and skipped, so the batch continues. A null device list throws.
 */
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Devices;

namespace ObveTor.Core.Factory;

/// <summary>
/// 相机工厂类
/// </summary>
public class CameraFactory : ICameraFactory
{
    /// <summary>
    /// 相机参数
    /// </summary>
    private readonly OpticsSettings _opticsSettings;

    /// <summary>
    /// 相机SDK系统
    /// </summary>
    private readonly ISdkSystem _sdk;

    /// <summary>
    /// 输入参数：相机序号，相机参数
    /// </summary>
    private readonly Func<int, IBaseDeviceInfo, ICamera> _cameraCreator;

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="opticsSettings">光学参数</param>
    /// <param name="sdk">相机SDK系统</param>
    /// <param name="cameraCreator">相机创建工厂</param>
    public CameraFactory(OpticsSettings opticsSettings, ISdkSystem sdk,
        Func<int, IBaseDeviceInfo, ICamera> cameraCreator)
    {
        // These null checks fail at construction, so CreateCameras can use these fields without
        // checking them.
        _opticsSettings = opticsSettings ?? throw new ArgumentNullException(nameof(opticsSettings));
        _sdk = sdk ?? throw new ArgumentNullException(nameof(sdk));
        _cameraCreator = cameraCreator ?? throw new ArgumentNullException(nameof(cameraCreator));
    }

    /// <summary>
    /// 当前工厂生产的品牌类型
    /// </summary>
    public CameraBrand Brand => _opticsSettings.Camera.Brand;

    /// <summary>
    /// 批量创建所有相机实例（按序列号匹配设备）
    /// </summary>
    public Dictionary<int, ICamera> CreateCameras()
    {
        var cameras = new Dictionary<int, ICamera>();

        // With a count of zero no id can pass the 1..CameraCount check below, so an empty map is
        // returned before devices are listed.
        if (_opticsSettings.Optics.CameraCount == 0)
        {
            Logger.Error("未配置相机序号");
            return cameras;
        }

        // 获取所有设备
        var deviceInfos = _sdk.EnumDevices(TransportLayerType.GigE) ?? throw new InvalidOperationException("Failed to enumerate devices");
        // Logs each serial found, which can be compared with the configured serials when a lookup
        // below fails.
        foreach (var deviceInfo in deviceInfos)
        {
            Logger.Debug("相机序列号：" + deviceInfo.SerialNumber);
        }

        // 为每个配置的相机序号查找对应序列号的设备
        foreach (var (id, serialNumber) in _opticsSettings.Optics.CameraSns)
        {
            // 无效的设备编号
            if (id <= 0 || id > _opticsSettings.Optics.CameraCount)
            {
                // Ids must lie in 1..CameraCount. For example, with CameraCount 2, ids 0 and 3 are
                // skipped and id 2 is kept.
                Logger.Warning($"跳过无效相机标识 [{id}]");
                continue;
            }

            // Devices are matched on SerialNumber equality. If two devices report the same serial,
            // the first one listed is used.
            var deviceInfo = deviceInfos.FirstOrDefault(d => d.SerialNumber == serialNumber);
            if (deviceInfo == null)
            {
                Logger.Warning($"未找到序列号为 {serialNumber} 的相机");
                continue;
            }

            // The try covers the brand check, creation and Add. Dictionary.Add throws on a
            // repeated id, and the catch turns that into a logged skip.
            try
            {
                // 检查相机品牌是否匹配
                if (Brand != deviceInfo.Brand)
                {
                    throw new InvalidOperationException($"相机品牌不匹配: 期望 {Brand}, 得到 {deviceInfo.Brand}");
                }

                // The delegate gets the station id and the device info. AccessMode comes from
                // settings and is set after creation, for every camera.
                var camera = _cameraCreator(id, deviceInfo);
                camera.AccessMode = _opticsSettings.Camera.AccessMode;
                cameras.Add(id, camera);

                Logger.Debug($"在工位 {id} 上创建序列号 {serialNumber} 的相机成功");
            }
            catch (Exception ex)
            {
                Logger.Error($"创建序号 {serialNumber} 的相机实例失败: {ex.Message}");
            }
        }

        // 强制模式下打印开启的相机数量
        if (cameras.Count != _opticsSettings.Optics.CameraSns.Count)
        {
            // Compared against every configured pair, so a skipped invalid id also counts as a
            // camera that did not open.
            Logger.Error($"相机未全部开启，正常开启 {cameras.Count} 台");
        }

        return cameras;
    }
}
