using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Messaging.Requests;
using Raynova.Baselib.Messaging.Response;
using ReactiveUI;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 消息：经 Program.StartAsync 启动的真实模块，处理器由派发器接到总线上，请求得到处理器的响应
/// </summary>
[Collection("Station")]
public class MessagingTests
{
    [Fact]
    public async Task MessagesSentEitherWay_ReachTheirHandlerOnce_AndARequestGetsItsResponse()
    {
        using var log = new LogSink();
        await using var station = await new TestStation().StartAsync();

        // 相机 8、9 不存在：CameraOperateService 为每条停止消息记一行错误
        MessageDispatcher.Current.Send(new CameraOperationMessage(9, CameraOperation.StopGrabbing, CapturePurpose.Inspection, 0));
        MessageBus.Current.SendMessage(new CameraOperationMessage(8, CameraOperation.StopGrabbing, CapturePurpose.Inspection, 0));
        await MessageDispatcher.Current.WhenHandledAsync();
        Assert.Single(log.Lines, l => l.Contains("相机9退出浏览模式失败"));
        Assert.Single(log.Lines, l => l.Contains("相机8退出浏览模式失败"));

        var request = new CalculateTemplateSizeRequest();
        var response = await MessageDispatcher.Current.Request<CalculateTemplateSizeRequest, CommonResponse<object>>(request);
        Assert.False(response.Success);
        Assert.Contains("图像为空", response.Message);
        Assert.Equal(request.RequestId, response.RequestId);
    }

    [Fact]
    public async Task AHandlersException_IsLoggedWithItsMessageType_AndLaterMessagesStillArrive()
    {
        using var log = new LogSink();
        await using var station = await new TestStation().StartAsync();

        // 相机 9 没有设置与配方：SnapshotService 抛出；之后相机 1 的截图照常保存
        MessageDispatcher.Current.Send(new SnapshotMessage { CameraId = 9, Image = new byte[16], PixelType = PixelType.Mono8, Width = 4, Height = 4 });
        MessageDispatcher.Current.Send(new SnapshotMessage { CameraId = 1, Image = new byte[16], PixelType = PixelType.Mono8, Width = 4, Height = 4 });
        await MessageDispatcher.Current.WhenHandledAsync();

        Assert.Contains(log.Lines, l => l.Contains("SnapshotMessage") && l.Contains("'9'"));
        Assert.Single(Directory.GetFiles(Path.Combine(station.Root, "Images"), "*.png", SearchOption.AllDirectories));
    }
}
