using ObveTor.Core.Message.Service.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;

namespace ObveTor.Core.Message.Handler.Optics;


/// <summary>
/// 截图消息处理程序
/// </summary>
/// <param name="service"></param>
public class SnapshotMessageHandler(SnapshotService service):IAsyncMessageHandler<SnapshotMessage>
{

    /// <summary>
    /// 处理截图消息
    /// </summary>
    /// <param name="message"></param>
    public async Task Handle(SnapshotMessage message)
    {
        //处理截图消息
        await service.OnSnapshot(message.CameraId,message.Image,message.PixelType,message.Width,message.Height,message.IsRoi);
    }
}
