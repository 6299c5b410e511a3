/*
 * Receives broadcast messages for captured inspection photos. It logs the camera, workpiece index
 * and surface, then awaits the inspection service with the same message. Nothing is caught here,
 * so service exceptions reach the caller of Handle.
 */
using ObveTor.Core.Message.Service.Ai;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;

namespace ObveTor.Core.Message.Handler.Ai;

/// <summary>
/// 检测拍照采集消息处理器
/// </summary>
public class InspectionPhotoGrabbedMessageHandler : IAsyncMessageHandler<InspectionTakePhotoGrabbedMessage>
{
    private readonly InspectionPhotoService _inspectionPhotoService;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="inspectionPhotoService">检测拍照服务</param>
    public InspectionPhotoGrabbedMessageHandler(InspectionPhotoService inspectionPhotoService)
    {
        _inspectionPhotoService = inspectionPhotoService;
    }

    /// <summary>
    /// 处理检测拍照采集消息
    /// </summary>
    /// <param name="message">检测拍照采集消息</param>
    /// <returns>处理任务</returns>
    public async Task Handle(InspectionTakePhotoGrabbedMessage message)
    {
        Logger.Debug($"接收到检测消息 {message.CameraId} 第{message.WorkpieceIndex}个工件的{message.SurfaceType.Desc}");
        // The handler finishes only after the inspection completes.
        await _inspectionPhotoService.Inspect(message);
    }
}
