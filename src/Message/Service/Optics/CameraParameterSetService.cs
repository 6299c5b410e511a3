/*
 * Sets a camera's exposure through CameraManager, doing nothing when the manager reports that
 * camera as not ready.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Messaging.Core;

namespace ObveTor.Core.Message.Service.Optics;

/// <summary>
/// 相机参数设置消息服务
/// </summary>
public class CameraParameterSetService(CameraManager cameraManager) : IMessageService
{
    /// <summary>
    /// 设置曝光时间
    /// </summary>
    /// <param name="exposureTimeMiuS"></param>
    public async Task SetExposureTime(int cameraId,long exposureTimeMiuS)
    {
        if (!cameraManager.IsReady(cameraId)) return;
        // The value is passed through unchanged, with no range check here.
        await cameraManager[cameraId]?.SetExposureTime(exposureTimeMiuS);
    }
}
