using MvCameraControl;
using Newtonsoft.Json.Linq;
using ObveTor.Core.Cameras.Callback;
using ObveTor.Core.Extensions.Hik;
using ObveTor.Core.manager;
using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Messaging.Messages.Optics;
using ReactiveUI;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 相机：替身 SDK 上的相机 1（帧灰度 100、150、0，含一张黑帧）、相机 2（只有黑帧）与未接的相机 3，
/// 模块按启动程序的方式组装，操作经消息送达。
/// </summary>
[Collection("Station")]
public class CameraTests : IAsyncLifetime
{
    private readonly TestStation _station = new();
    private readonly LogSink _log = new();
    private readonly List<IDisposable> _subscriptions = [];

    private CameraManager Cameras => _station.Get<CameraManager>();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _subscriptions.ForEach(s => s.Dispose());
        await _station.DisposeAsync();
        _log.Dispose();
    }

    /// <summary>
    /// 随程序发布的设置改为三台相机，写入配方，再像启动程序那样启动
    /// </summary>
    private async Task StartAsync(string recipes = """{ "1": { "ExposureTime": 7000 }, "2": { "ExposureTime": 7000 } }""")
    {
        var cams = Path.Combine(_station.Root, "cams");
        SimCameras.Create(cams, "CAM-1", 320, 100, 150, 0);
        SimCameras.Create(cams, "CAM-2", 320, 0);
        _station.Edit("opticssettings.json", optics =>
        {
            // Serial CAM-3 has no folder, which the missing-camera test relies on; 20 fps and the
            // 10000 µs nominal exposure are the values browsing and the parameter read expect.
            optics["Optics"]!["CameraCount"] = 3;
            optics["Optics"]!["CameraSns"] = JObject.Parse("""{ "1": "CAM-1", "2": "CAM-2", "3": "CAM-3" }""");
            optics["Camera"]!["AcquisitionFrameRate"] = 20.0;
            optics["Camera"]!["ExposureTimeNominal"] = 10000;
        });
        // The recipes give cameras 1 and 2 an exposure of 7000 µs, which takes effect only when
        // inspection starts; browsing keeps the nominal 10000.
        File.WriteAllText(_station.Config("recipes.json"), $$"""[ { "Id": "r", "Status": "Current", "CameraRecipes": {{recipes}} } ]""");
        await _station.StartAsync();
    }

    private List<T> Collect<T>()
    {
        var list = new List<T>();
        // Bus messages arrive off the test thread, so the list is locked on every add and every
        // read.
        _subscriptions.Add(MessageBus.Current.Listen<T>().Subscribe(m =>
        {
            lock (list)
                list.Add(m);
        }));
        return list;
    }

    private static T[] Snapshot<T>(List<T> list)
    {
        lock (list)
            return [.. list];
    }

    private static void Send<T>(T message) => MessageDispatcher.Current.Send(message);

    /// <summary>
    /// Stub frames are uniform, so each image must hold exactly one grey value.
    /// </summary>
    private static byte Gray(PhotoCapturedMessageBase m) => Assert.Single(m.Image.Distinct());

    [Fact]
    public async Task Browse_DeliversCountingFrames_AndExposureSetsTheirBrightness()
    {
        await StartAsync();
        Assert.True(Cameras.IsReady(1));
        var frames = Collect<TrayBrowsePhotoGrabbedMessage>();

        Send(new CameraOperationMessage(1, CameraOperation.StartGrabbing, CapturePurpose.TrayBrowse, 0));
        await Waits.Until(() => Snapshot(frames).Length >= 5);

        var first = Snapshot(frames)[..5];
        // Five consecutive frame numbers show that no frame was skipped or repeated.
        Assert.Equal(Enumerable.Range(first[0].FrameNum, 5), first.Select(f => f.FrameNum));
        Assert.All(first, f =>
        {
            Assert.Equal((320, 320, 320 * 320, 10000L), (f.Width, f.Height, f.FrameLength, f.ExposureTime));
            Assert.Equal(PixelType.Mono8, f.PixelType);
        });

        // 亮度 = 像素 × 曝光 / 10000 μs，截在 255
        foreach (var (exposure, grays) in new[] { (5000L, new byte[] { 50, 75, 0 }), (20000L, new byte[] { 200, 255, 0 }) })
        {
            // At 10000 µs the greys equal the files' 100, 150 and 0; at 5000 µs they halve to 50
            // and 75, and at 20000 µs they double to 200 and 300, which clips to 255.
            Send(new CameraParameterSetMessage(1, "ExposureTime", exposure));
            await Waits.Until(() => Snapshot(frames).Count(f => f.ExposureTime == exposure) >= 3);
            // The greys are sorted because the exposure change can land at any point in the
            // three-file cycle.
            Assert.Equal(grays.Order(), Snapshot(frames).Where(f => f.ExposureTime == exposure).Take(3).Select(Gray).Order());
        }
    }

    [Fact]
    public async Task SoftTrigger_DeliversOneInspectionFramePerTrigger_RetakingBlackFramesUpToThreeTimes()
    {
        await StartAsync();
        var shots = Collect<InspectionTakePhotoGrabbedMessage>();
        foreach (var id in new[] { 1, 2 })
            Send(new CameraOperationMessage(id, CameraOperation.StartCaptureTriggerSoft, CapturePurpose.Inspection, 5000));
        await Waits.Until(() => Cameras[1]!.IsGrabbing && Cameras[2]!.IsGrabbing);
        // 取流中改曝光后仍是软触发，不自由出帧
        await Cameras[1]!.SetExposureTime(5000);

        for (var i = 1; i <= 3; i++)
        {
            // At 5000 µs camera 1 cycles 50, 75 and 0, so the black file lands on one of the three
            // triggers and forces a retake.
            Send(new CameraOperationMessage(1, CameraOperation.SoftTrigger, CapturePurpose.Inspection, 0));
            await Waits.Until(() => Snapshot(shots).Length == i);
        }

        // The pause gives any surplus frame time to arrive, so the exact count of 3 proves one
        // frame per trigger.
        await Task.Delay(300);
        var camera1 = Snapshot(shots);
        Assert.Equal(3, camera1.Length);
        // 黑帧被丢弃并重拍，逻辑帧号不留空
        Assert.All(camera1, s => Assert.Contains(Gray(s), new byte[] { 50, 75 }));
        Assert.Equal([camera1[0].FrameNum, camera1[0].FrameNum + 1, camera1[0].FrameNum + 2], camera1.Select(s => s.FrameNum));
        Assert.All(camera1, s => Assert.Equal((1, 5000L), (s.CameraId, s.ExposureTime)));
        Assert.Contains(_log.Lines, l => l.Contains("相机 1 灰度校验拦截黑帧"));

        // 只有黑帧的相机：重拍 3 次后第 4 张黑帧照原样送检
        Send(new CameraOperationMessage(2, CameraOperation.SoftTrigger, CapturePurpose.Inspection, 0));
        await Waits.Until(() => Snapshot(shots).Length == 4);
        await Task.Delay(300);
        var camera2 = Assert.Single(Snapshot(shots), s => s.CameraId == 2);
        Assert.Equal(0, Gray(camera2));
        Assert.Equal(3, _log.Lines.Count(l => l.Contains("相机 2 灰度校验拦截黑帧")));
        Assert.Contains(_log.Lines, l => l.Contains("相机 2 连续3次黑帧"));
    }

    [Fact]
    public async Task StartInspect_AppliesRecipe_ResetsCounters_AndStopAndShutdownRelease()
    {
        await StartAsync();
        var sequence = _station.Get<CaptureSequenceManager>();
        // Allocating once moves camera 1's sequence off 0, so the later check that the next
        // sequence is 0 shows that StartInspectAsync reset it.
        sequence.Initialize([1, 2]);
        sequence.TryAllocateSequence(1, out _);
        var browse = Collect<TrayBrowsePhotoGrabbedMessage>();
        var shots = Collect<InspectionTakePhotoGrabbedMessage>();
        var queued = Collect<InspectionTakePhotoStartMessage>();
        // 检测图像的处理被挡住，后到的帧留在队列里
        var gate = new TaskCompletionSource();
        // This handler holds each grabbed-frame delivery until the gate opens, for at most 5 s, so
        // a second frame stays queued.
        _subscriptions.Add(MessageBus.Current.Listen<InspectionTakePhotoGrabbedMessage>().Subscribe(_ => gate.Task.Wait(5000)));
        await Cameras[1]!.StartBrowse(CapturePurpose.TrayBrowse);
        await Waits.Until(() => Snapshot(browse).Length >= 2);

        await Cameras.StartInspectAsync();

        Assert.True(sequence.TryGetNextSequence(1, out var next) && next == 0);
        Assert.True(Cameras[1]!.IsGrabbing && Cameras[2]!.IsGrabbing);
        await Cameras[1]!.TriggerSoftware();
        await Waits.Until(() => Snapshot(shots).Length == 1);
        var shot = Snapshot(shots)[0];
        // Frame number 1 shows the counter was reset when inspection started, and 7000 µs is
        // camera 1's recipe exposure.
        Assert.Equal((1, 7000L), (shot.FrameNum, shot.ExposureTime));
        Assert.Matches("^[0-9a-f]{32}$", shot.TrayId);

        // 停止检测时仍在队列中的帧记在拍它时的托盘下
        await Cameras[1]!.TriggerSoftware();
        // Two start messages mean the second frame is queued behind the blocked one before
        // inspection stops.
        await Waits.Until(() => Snapshot(queued).Length == 2);
        await Cameras.StopInspectAsync();
        gate.SetResult();
        await Waits.Until(() => Snapshot(shots).Length == 2);
        Assert.Equal(shot.TrayId, Snapshot(shots)[1].TrayId);
        Assert.False(Cameras[1]!.IsGrabbing || Cameras[2]!.IsGrabbing);

        await Cameras.ShutdownAsync();
        Assert.Null(Cameras[1]);
        Assert.Contains(_log.Lines, l => l.Contains("光学资源已完全释放"));
        // SDK 已终止：不再能枚举设备
        Assert.NotEqual(0, DeviceEnumerator.EnumDevices(DeviceTLayerType.MvGigEDevice, out _));
    }

    [Fact]
    public async Task StartInspect_WithoutARecipeForCamera1_ReportsItAndStartsNothing()
    {
        await StartAsync(recipes: """{ "2": { "ExposureTime": 7000 } }""");
        // Console.Error is swapped for a StringWriter and restored in finally, so the report can
        // be read without the redirect leaking into later tests.
        var error = Console.Error;
        var output = new StringWriter();
        Console.SetError(output);
        try
        {
            await Cameras.StartInspectAsync();
        }
        finally
        {
            Console.SetError(error);
        }

        Assert.Contains("相机 1 没有对应的配方", output.ToString());
        Assert.False(Cameras[1]!.IsGrabbing || Cameras[2]!.IsGrabbing);
    }

    [Fact]
    public async Task UnknownOrMissingCamera_IsLoggedAndChangesNothing()
    {
        await StartAsync();

        // 相机 3 的序列号没有对应设备
        Assert.Null(Cameras[3]);
        Assert.False(Cameras.IsReady(3));
        Assert.Contains(_log.Lines, l => l.Contains("未找到序列号为 CAM-3 的相机"));

        Send(new CameraOperationMessage(9, CameraOperation.StartGrabbing, CapturePurpose.TrayBrowse, 0));
        Send(new CameraOperationMessage(9, CameraOperation.SoftTrigger, CapturePurpose.Inspection, 0));
        Send(new CameraParameterSetMessage(9, "ExposureTime", 20000L));
        await Waits.Until(() => _log.Lines.Any(l => l.Contains("相机9软触发失败")));

        Assert.Contains(_log.Lines, l => l.Contains("相机9开启浏览模式失败：未找到相机"));
        Assert.Contains(_log.Lines, l => l.Contains("相机 9 没找到"));
        Assert.False(Cameras[1]!.IsGrabbing);
        // Camera 1 still has the nominal 10000 µs, so the exposure message for camera 9 reached no
        // camera.
        Assert.Equal(10000, (await Cameras[1]!.ReadAllParameters()).ExposureTime);
    }

    [Fact]
    public async Task CameraExtras_ReadParameters_Events_Upgrade_AndPulledFrames()
    {
        await StartAsync();
        var camera = Cameras[1]!;
        await camera.StartBrowse(CapturePurpose.TrayBrowse);
        await camera.SetExposureTime(12000);
        // 相机不接受的曝光时间报给调用方，原值不变
        await Assert.ThrowsAsync<Exception>(() => camera.SetExposureTime(0));

        // Only log lines written after this point, during ReadAllParameters, are checked for
        // failures.
        var logged = _log.Lines.Length;
        // 12000 is the exposure just set, 20.0 is the configured frame rate, and 1500 equals the
        // stub's fixed optimal packet size.
        var parameters = await camera.ReadAllParameters();
        // 心跳超时为打开相机时按设置写入的值；读取全部参数不记错误
        Assert.Equal((12000L, 20.0, 1500, 5000), (parameters.ExposureTime, parameters.AcquisitionFrameRate, parameters.PackageSize, parameters.HeartbeatTimeout));
        Assert.DoesNotContain(_log.Lines[logged..], l => l.Contains("失败"));
        Assert.Equal((TriggerMode.Off, AcquisitionMode.Continuous, PixelType.Mono8, ExposureAutoMode.Off),
            (parameters.TriggerMode, parameters.AcquisitionMode, parameters.PixelType, parameters.ExposureAutoMode));

        await camera.EventNotificationOn("ExposureEnd");
        await camera.EventNotificationOff("ExposureEnd");
        // The stub refuses any name outside its four events with its node-access code, and the
        // camera turns that code into an exception.
        await Assert.ThrowsAsync<Exception>(() => camera.EventNotificationOn("NoSuchEvent"));
        // 替身拒绝的调用连同其返回码记入日志
        Assert.Contains(_log.Lines, l => l.Contains("开启设备指定事件失败: [0x00000008]未知错误"));

        var firmware = Path.Combine(_station.Root, "firmware.bin");
        File.WriteAllBytes(firmware, new byte[100_000]);
        // The stub reads the 100,000-byte file in 64 KiB chunks, so progress goes 65 and then 100;
        // a missing file is refused and surfaces as an exception.
        camera.UpdateManage.LocalUpgrade(firmware);
        Assert.Throws<Exception>(() => camera.UpdateManage.LocalUpgrade(Path.Combine(_station.Root, "missing.bin")));

        var pulled = new List<(int num, uint width, byte gray)>();
        using (var puller = new ImagePuller(camera))
        {
            puller.OnFrameReceived += f =>
            {
                lock (pulled)
                    pulled.Add((f.FrameNum, f.Image.Width, f.Image.PixelData.Max()));
            };
            puller.Start();
            await Waits.Until(() => Snapshot(pulled).Length >= 2);

            // 软触发下循环正等着取图时停止又启动：旧循环退出后照常取图
            puller.Stop();
            // After StartCaptureSoft no frame comes without a trigger, so the restarted puller
            // sees only buffer timeouts, each of which is logged.
            await camera.StartCaptureSoft();
            puller.Start();
            int Timeouts() => _log.Lines.Count(l => l.Contains("获取图像缓存失败"));
            var timeouts = Timeouts();
            // 取图超时后约 300 ms 起下一次取图（最长 1 s），同步等待免受线程池延迟，在其中途停止
            SpinWait.SpinUntil(() => Timeouts() > timeouts, Waits.Timeout);
            Thread.Sleep(500);
            puller.Stop();
            puller.Start();
            // The second restart happened in the middle of a wait; a frame arriving after one
            // trigger shows the new loop still pulls.
            await Task.Delay(1000);
            var count = Snapshot(pulled).Length;
            await camera.TriggerSoftware();
            await Waits.Until(() => Snapshot(pulled).Length > count);
        }

        Assert.All(Snapshot(pulled), p => Assert.Equal(320u, p.width));
        // At 12000 µs the files' 100 and 150 become 120 and 180, so any non-black pulled frame has
        // one of those maxima.
        Assert.Contains(Snapshot(pulled), p => p.gray is 120 or 180);
        Assert.True(Snapshot(pulled)[1].num > Snapshot(pulled)[0].num);
    }

    [Fact]
    public void HikMappings_RoundTripEveryValue()
    {
        // Assert.Same requires the round trip to return the identical enumeration instance, not
        // merely an equal one; the except list removes values that have no MV counterpart.
        static void RoundTrip<T>(Func<T, T> trip, params T[] except) where T : BaseEnum
        {
            foreach (var value in BaseEnum.GetAll<T>().Except(except))
                Assert.Same(value, trip(value));
        }

        RoundTrip<PixelType>(p => p.ToMv().ToRaynova());
        RoundTrip<AcquisitionMode>(m => m.ToMv().ToRaynova());
        RoundTrip<ExposureAutoMode>(m => m.ToMv().ToRaynova());
        RoundTrip<TriggerMode>(m => m.ToMv().ToRaynova());
        RoundTrip<TriggerSource>(s => s.ToMv().ToRaynova());
        RoundTrip<TriggerPolarity>(p => p.ToMv().ToRaynova());
        RoundTrip<ShutterMode>(s => s.ToMv().ToRaynova());
        RoundTrip<GrabStrategy>(s => s.ToMv().ToRaynova());
        RoundTrip<CameraAccessMode>(m => m.ToMv().ToRaynova());
        // Ieee1394 is left out of the round trip because converting it to MV throws
        // ArgumentException, as the next line checks.
        RoundTrip<TransportLayerType>(t => t.ToMv().ToRaynova(), TransportLayerType.Ieee1394);
        Assert.Throws<ArgumentException>(() => TransportLayerType.Ieee1394.ToMv());
        Assert.Equal((1, OpenCvSharp.MatType.CV_8UC1), PixelType.Mono8.GetMatInfo());
        Assert.Equal(3, PixelType.Bgr8Packed.BytesPerPixel);
        // Mono12Packed stores two pixels in three bytes, so it has no whole bytes-per-pixel value
        // and the property throws.
        Assert.Throws<NotSupportedException>(() => PixelType.Mono12Packed.BytesPerPixel);
    }
}
