/*
 * Starts the real station and sends two snapshot messages through the dispatcher. The first is for
 * camera 9, which has no settings or recipe; the second is for camera 1. The test then checks that
 * the failure is logged with the message type and the camera id, and that the second snapshot is
 * still saved as exactly one PNG.
 */
using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 消息：经 Program.StartAsync 启动的真实模块，处理器由派发器接到总线上，处理器的异常记入日志
/// </summary>
[Collection("Station")]
public class MessagingTests
{
    [Fact]
    public async Task AHandlersException_IsLoggedWithItsMessageType_AndLaterMessagesStillArrive()
    {
        using var log = new LogSink();
        await using var station = await new TestStation().StartAsync();

        // 相机 9 没有设置与配方：SnapshotService 抛出；之后相机 1 的截图照常保存
        MessageDispatcher.Current.Send(new SnapshotMessage { CameraId = 9, Image = new byte[16], PixelType = PixelType.Mono8, Width = 4, Height = 4 });
        MessageDispatcher.Current.Send(new SnapshotMessage { CameraId = 1, Image = new byte[16], PixelType = PixelType.Mono8, Width = 4, Height = 4 });
        // Awaiting WhenHandledAsync lets both handlers finish before the log and the image folder
        // are read; otherwise the assertions could run before the PNG exists.
        await MessageDispatcher.Current.WhenHandledAsync();

        Assert.Contains(log.Lines, l => l.Contains("SnapshotMessage") && l.Contains("'9'"));
        Assert.Single(Directory.GetFiles(Path.Combine(station.Root, "Images"), "*.png", SearchOption.AllDirectories));
    }
}
