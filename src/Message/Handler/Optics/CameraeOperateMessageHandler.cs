/*
 * Routes each camera operation message to the matching CameraOperateService call. It passes the
 * camera id, plus the capture purpose when browsing or the exposure time for the two capture
 * modes. The service catches and logs camera failures itself, so this handler has no error
 * handling of its own.
 */
using ObveTor.Core.Message.Service.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;

namespace ObveTor.Core.Message.Handler.Optics;

/// <summary>
/// 相机操作消息处理程序
/// </summary>
/// <param name="service"></param>
public class CameraeOperateMessageHandler(CameraOperateService service) : IAsyncMessageHandler<CameraOperationMessage>
{
    /// <summary>
    /// 相机操作消息处理程序
    /// </summary>
    /// <param name="message"></param>

    public async Task Handle(CameraOperationMessage message)
    {
        // Operations not tested here fall through every branch and do nothing. Each branch awaits
        // its call, so Handle returns only after that one camera action has finished.
        if (message.CameraOperation == CameraOperation.StartGrabbing)
        {
            //开启浏览
            await service.StartBrowse(message.CameraId, message.CapturePurpose);
        }
        else if (message.CameraOperation == CameraOperation.StartCaptureTriggerHard)
        {
            //开启硬触发抓取模式
            await service.StartCaptureHard(message.CameraId, message.ExposureTime);
        }
        else if (message.CameraOperation == CameraOperation.StartCaptureTriggerSoft)
        {
            //开启软触发抓取模式
            await service.StartCaptureSoft(message.CameraId, message.ExposureTime);
        }
        else if (message.CameraOperation == CameraOperation.StopGrabbing)
        {
            //停止抓取  
            await service.StopGrabbing(message.CameraId);
        }
        else if(message.CameraOperation == CameraOperation.SoftTrigger)
        {
            //软触发一次
            await service.SoftTrigger(message.CameraId);
        }
    }
}
