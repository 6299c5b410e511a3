/*
 * Applies camera parameter messages to the service. Only an exposure-time change is handled; any
 * other parameter name, or a null message, is ignored.
 */
using ObveTor.Core.Message.Service.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;

namespace ObveTor.Core.Message.Handler.Optics;

/// <summary>
/// 相机参数设置消息处理程序
/// </summary>
/// <param name="service"></param>
public class CameraParameterSetMessageHandler(CameraParameterSetService service) : IAsyncMessageHandler<CameraParameterSetMessage>
{

    /// <summary>
    /// 处理相机参数设置消息
    /// </summary>
    /// <param name="message"></param>
    public async Task Handle(CameraParameterSetMessage message)
    {
        if (message != null)
        {
            if (message.ParameterName == "ExposureTime")
            {
                // Value must be a boxed long. An int such as 5000 fails this pattern, and the
                // message is dropped silently.
                if (message.Value is not long exposureTime) return;
                await  service.SetExposureTime(message.CameraId,exposureTime);
            }
        }
    }
}
