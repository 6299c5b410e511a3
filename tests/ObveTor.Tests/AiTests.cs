/*
 * Runs the AI inference path end to end on synthetic frames. Each test starts an AiStation and
 * feeds it either filled disks on black, drawn by DrawDisk, or a computed dark texture. The tests
 * then check the template grid measurement, the size and content of the crop, and detection names
 * and bounds. They also cover the fallbacks when no circle or no model file is found, and the
 * helpers of the defect service. DetectionManager is also exercised on its own, with a handler
 * that blocks until a gate opens.
 */
using Compunet.YoloSharp.Data;
using ObveTor.Core.Ai.Manager;
using ObveTor.Core.Ai.Models;
using ObveTor.Core.Ai.Preprocess.factory;
using ObveTor.Core.Ai.Service;
using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Requests;
using Raynova.Baselib.Messaging.Response;
using Raynova.Baselib.Model.TrayInfo;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// AI 推理：托盘模板尺寸与孔位检测，经 Program.StartAsync 组装的真实类与代码生成的小 ONNX 模型（见 AiStation）
/// </summary>
[Collection("Station")]
public class AiTests
{
    private const int Size = AiStation.Size;

    [Fact]
    public async Task TemplateRequest_MeasuresTheHoneycombGridDrawn()
    {
        // 6 排，每排 4 个直径 64 的盘，排内孔距 128，排距 96，奇数排右移半个孔距
        var frame = new byte[Size * Size];
        // Disk centres run 64, 192, 320 and 448 across and 64 to 544 down, each disk 64 pixels
        // wide, so the grid should measure 4 columns, 6 rows, diameter 64 and pitches 128 and 96.
        for (var row = 0; row < 6; row++)
            for (var col = 0; col < 4; col++)
                DrawDisk(frame, Size, 64 + 128 * col + (row % 2) * 64, 64 + 96 * row, 32, 255);

        await using var station = await AiStation.StartAsync();
        var response = await MessageDispatcher.Current.Request<CalculateTemplateSizeRequest, CommonResponse<object>>(
            new CalculateTemplateSizeRequest { Image = frame, Width = Size, Height = Size });

        Assert.True(response.Success, response.Message);
        var info = Assert.IsType<TemplateInfo>(response.Data);
        // UnitPixelSize is rounded to 6 places before comparing; 0.01 is the same scale as the
        // 1.28 mm to 128 pixel default used in the no-circle test.
        Assert.Equal((4, 6, 64, 128.0, 96.0, 0.01), (info.GridCols, info.GridRows, info.Diameter, info.PitchX, info.PitchY,
            Math.Round(info.UnitPixelSize, 6)));
        station.Get<YoloPreprocessorProvider>().Validate(AiModelType.TrayTemplateInfo);
    }

    [Fact]
    public async Task Inspection_CropsTheCentredDiskAndSendsOneResult()
    {
        var frame = new byte[Size * Size];
        DrawDisk(frame, Size, 320, 320, 32, 255);

        await using var station = await AiStation.StartAsync();
        var results = await AiStation.InspectAsync(frame, SurfaceType.Front);

        var message = Assert.Single(results);
        // The disk covers 288 to 351 on both axes, so a crop exactly as wide as the found diameter
        // holds it edge to edge.
        Assert.Equal((64, 64), (message.Width, message.Height));
        // 裁图里是整个盘，圆外为黑
        Assert.Equal(frame.Count(b => b == 255), message.Image!.Count(b => b == 255));
        Assert.Equal(64 * 64, message.Image.Length);
        var detection = Assert.Single(message.Result);
        Assert.Equal(new SixLabors.ImageSharp.Rectangle(0, 0, 64, 64), detection.Bounds);
        Assert.Equal("Dot", detection.Name.Name);
    }

    [Fact]
    public async Task Inspection_WithoutACircle_CropsTheDefaultCentre()
    {
        // 暗的纹理：中心圆模型找不到圆，缺陷模型也找不到目标
        var frame = new byte[Size * Size];
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                frame[y * Size + x] = (byte)((x * 7 + y * 13) % 100);

        await using var station = await AiStation.StartAsync();
        var results = await AiStation.InspectAsync(frame, SurfaceType.Back);

        // 缺省直径 1.28 mm → 128 像素 × 1.5
        var message = Assert.Single(results);
        // The crop is centred at (320, 320): its origin is 224, so crop index 96 maps to 224 + 96
        // = 320 and index 16 to 240, which the two pixel checks confirm.
        Assert.Equal((192, 192), (message.Width, message.Height));
        Assert.Empty(message.Result);
        Assert.Equal(frame[320 * Size + 320], message.Image![96 * 192 + 96]);
        Assert.Equal(frame[320 * Size + 240], message.Image[96 * 192 + 16]);
    }

    [Fact]
    public async Task Inspection_WithoutModelFiles_SendsUnknownAndLogsTheError()
    {
        var frame = new byte[Size * Size];
        DrawDisk(frame, Size, 320, 320, 32, 255);

        // 预热失败只记日志，启动继续
        using var log = new LogSink();
        await using var station = await AiStation.StartAsync(withModels: false);
        Assert.Contains(log.Lines, l => l.Contains("预热失败"));

        var message = Assert.Single(await AiStation.InspectAsync(frame, SurfaceType.Front));
        var detection = Assert.Single(message.Result);
        Assert.Equal("Unknown", detection.Name.Name);
        // With no model files the centre circle cannot be found either, so the crop falls back to
        // the same 192 default as the no-circle test.
        Assert.Equal((192, 192), (message.Width, message.Height));
        Assert.Contains(log.Lines, l => l.Contains("缺陷检测失败") && l.Contains("模型文件不存在"));
    }

    [Fact]
    public async Task DetectionManager_DisposedWhileAHandlerRuns_StillAnswersTheQueuedTasks()
    {
        // 两路推理都卡过 Dispose 的 5 秒等待，第三个任务还在队列里
        var gate = new TaskCompletionSource();
        var manager = new DetectionManager();
        manager.SetDetectHandler(async _ =>
        {
            await gate.Task;
            return new YoloResult<Detection>([]);
        });
        var tasks = Enumerable.Range(0, 3).Select(_ => manager.EnqueueAndWait(new DetectTaskModel())).ToArray();

        // Dispose runs on a pool thread and is awaited before the gate opens, so both running
        // handlers outlast its wait; every task, the unstarted third included, must then finish
        // with an empty result within 5 s instead of hanging.
        await Task.Run(manager.Dispose);
        gate.SetResult();
        Assert.All(await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)), Assert.Empty);
    }

    [Fact]
    public async Task Predictor_ReadsAnchorMajorOutputAndColourFrames()
    {
        // BGR 帧先转为灰度；模型输出为 [1, 锚点, 特征]
        var frame = new byte[Size * Size * 3];
        var mono = new byte[Size * Size];
        DrawDisk(mono, Size, 192, 448, 32, 255);
        // Writing the grey value into all three channels makes the colour frame convert back to
        // the same disk, whose box starts at (192 − 32, 448 − 32) = (160, 416).
        for (var i = 0; i < mono.Length; i++)
            frame[i * 3 + 1] = frame[i * 3] = frame[i * 3 + 2] = mono[i];

        await using var station = await AiStation.StartAsync(anchorMajorTemplateModel: true);
        var result = station.Get<TemplateInfoModel>()
            .Detect(frame, PixelType.Bgr8Packed, Size, Size, true, 0);

        var detection = Assert.Single(result);
        Assert.Equal(new SixLabors.ImageSharp.Rectangle(160, 416, 64, 64), detection.Bounds);
        Assert.Equal(new SixLabors.ImageSharp.Size(Size, Size), result.ImageSize);
    }

    [Fact]
    public async Task DetectTest_AndRawImageHelpers()
    {
        var crop = new byte[64 * 64];
        DrawDisk(crop, 64, 32, 32, 32, 255);

        await using var station = await AiStation.StartAsync();
        var service = station.Get<SingleDefectDetectionService>();
        Assert.Equal(new SixLabors.ImageSharp.Rectangle(0, 0, 64, 64), Assert.Single(service.DetectTest(crop, PixelType.Mono8, 64)).Bounds);
        // 尺寸 0 取缺省直径，与 64×64 的数据不符：推理失败，返回 Unknown
        var failed = service.DetectTest(crop, PixelType.Mono8, 0);
        // Size 0 selects the 192-pixel default, so the 4096 bytes of the 64×64 crop no longer fit
        // the 36864 a 192×192 image needs.
        Assert.Equal(("Unknown", 192), (Assert.Single(failed).Name.Name, failed.ImageSize.Width));

        // The expected value is the standard SHA-256 digest of "abc" in lowercase hex; an empty
        // input gives an empty string rather than the digest of no bytes.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            SingleDefectDetectionService.GetSha256Hash("abc"u8.ToArray()));
        Assert.Equal(string.Empty, SingleDefectDetectionService.GetSha256Hash([]));
        var text = Path.Combine(station.Root, "raw.txt");
        SingleDefectDetectionService.SaveRawImageToText([1, 2, 255], text);
        // Bytes are written as uppercase two-digit hex joined by dashes.
        Assert.Equal("01-02-FF", File.ReadAllText(text));
    }

    /// <summary>
    /// Pixel centres sit at x + 0.5, so a disk of radius r around an integer centre fills exactly
    /// the 2r × 2r box starting at (cx − r, cy − r); the loops clip that box to the image, and the
    /// height comes from the array length.
    /// </summary>
    private static void DrawDisk(byte[] image, int width, int cx, int cy, int radius, byte value)
    {
        var height = image.Length / width;
        for (var y = Math.Max(0, cy - radius); y < Math.Min(height, cy + radius); y++)
            for (var x = Math.Max(0, cx - radius); x < Math.Min(width, cx + radius); x++)
                if ((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy) <= radius * radius)
                    image[y * width + x] = value;
    }
}
