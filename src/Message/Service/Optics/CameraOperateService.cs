/*
 * Carries out camera commands on the camera that CameraManager returns for an id. Each method
 * turns a missing camera into an exception and catches it together with any camera failure,
 * logging the camera id and error message, so camera errors are logged rather than thrown. The two
 * capture modes set exposure before starting. Soft triggering is skipped entirely when settings
 * select hard triggering.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core;


namespace ObveTor.Core.Message.Service.Optics;

/// <summary>
/// 相机操作消息服务
/// </summary>
/// <param name="cameraManager"></param>
/// <param name="opticsSettings"></param>
public class CameraOperateService(CameraManager cameraManager, OpticsSettings opticsSettings) : IMessageService
{

    /// <summary>
    /// 启动浏览
    /// </summary>
    /// <param name="cameraId"></param>
    /// <param name="purpose"></param>
    public async Task StartBrowse(int cameraId, CapturePurpose purpose)
    {
        try
        {
            //相机未初始化完成
            var camera = cameraManager[cameraId] ?? throw new Exception("未找到相机");
            await camera.StartBrowse(purpose);
            Logger.Debug($"已启动抓取模式：{purpose.Desc}");
        }
        catch (Exception ex)
        {
            Logger.Error($"相机{cameraId}开启浏览模式失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 启动硬触发抓取成功
    /// </summary>
    /// <param name="cameraId"></param>
    /// <param name="exposureTime"></param>
    public async Task StartCaptureHard(int cameraId, long exposureTime)
    {
        try
        {
            //相机未初始化完成
            var camera = cameraManager[cameraId] ?? throw new Exception("未找到相机");
            // Exposure is applied before the trigger mode starts. If setting it fails, capture is
            // not started and only the error is logged.
            await camera.SetExposureTime(exposureTime);
            await camera.StartCaptureHard();
            Logger.Debug($"已启动硬触发抓取模式进行检测");
        }
        catch (Exception ex)
        {
            Logger.Error($"相机{cameraId}开启硬触发抓取模式进行检测失败：{ex.Message}");
        }

    }

    /// <summary>
    /// 启动软触发抓取成功
    /// </summary>
    /// <param name="cameraId"></param>
    /// <param name="exposureTime"></param>
    public async Task StartCaptureSoft(int cameraId, long exposureTime)
    {
        try
        {
            //相机未初始化完成
            var camera = cameraManager[cameraId] ?? throw new Exception("未找到相机");
            // Same order as the hard-trigger start: exposure first, then capture.
            await camera.SetExposureTime(exposureTime);
            await camera.StartCaptureSoft();
            Logger.Debug($"已启动软触发抓取模式进行检测");
        }
        catch (Exception ex)
        {
            Logger.Error($"相机{cameraId}开启软触发抓取模式进行检测失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 停止抓取
    /// </summary>
    /// <param name="cameraId"></param>
    public async Task StopGrabbing(int cameraId)
    {
        try
        {
            //相机未初始化完成
            var camera = cameraManager[cameraId] ?? throw new Exception("未找到相机");
            // The stop is awaited before the success line is logged.
            await camera.StopGrabbingAsync();
            Logger.Debug($"已停止抓取");
        }
        catch (Exception ex)
        {
            Logger.Error($"相机{cameraId}退出浏览模式失败：{ex.Message}");
        }
    }

    /// <summary>
    /// 软触发一次
    /// </summary>
    /// <param name="cameraId"></param>
    public async Task SoftTrigger(int cameraId)
    {
        // 黑帧补拍统一由上层IO黑帧重触发处理，底层直接忽略软触发指令
        if (opticsSettings.Camera.IsHardTrigger)
        {
            Logger.Debug($"相机{cameraId}为硬触发模式，忽略软触发指令（黑帧补拍由上层IO重触发）");
            return;
        }

        // Reached only when settings do not select hard triggering; the camera is then looked up
        // and fired once.
        try
        {
            //相机未初始化完成
            var camera = cameraManager[cameraId] ?? throw new Exception("未找到相机");
            await camera.TriggerSoftware();
            Logger.Debug($"软触发一次");
        }
        catch (Exception ex)
        {
            Logger.Error($"相机{cameraId}软触发失败：{ex.Message}");
        }
    }
}
