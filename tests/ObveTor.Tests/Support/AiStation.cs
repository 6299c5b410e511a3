/*
 * Builds a TestStation without the shipped configuration and writes AI, optics and common settings
 * sized for 640×640 frames. It can also write generated grid ONNX models for each of the five
 * model groups, then starts the station. InspectAsync sends one inspection photo through the
 * dispatcher and returns every InspectionResultMessage published up to the point where the
 * dispatcher reports all handlers done.
 */
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;
using ReactiveUI;

namespace ObveTor.Tests.Support;

/// <summary>
/// 供 AI 测试的工作站：自己的设置（0.01 mm/像素；640×640 的帧缩到 320 的模型输入，64 像素的盘对准模型的格子框）
/// 与代码生成的小 ONNX 模型，经 Program.StartAsync 启动
/// </summary>
public static class AiStation
{
    public const int Size = 640;

    public static async Task<TestStation> StartAsync(bool withModels = true, bool anchorMajorTemplateModel = false,
        string preprocess = "CPU")
    {
        // shippedConfig false means the values the AI tests depend on come from the files written
        // below.
        var station = new TestStation(shippedConfig: false);
        // The $$ raw string makes single braces literal JSON, while {{preprocess}} is the
        // interpolated argument.
        File.WriteAllText(station.Config("aisettings.json"), $$"""
            {
              "ModelParameters": {
                "TrayTemplateInfo": { "Version": "t1", "ModelInputSize": 320, "Confidence": 0.5, "IoU": 0.45 },
                "CircleCutFront": { "Version": "t1", "ModelInputSize": 320, "Confidence": 0.5, "IoU": 0.45 },
                "CircleCutBack": { "Version": "t1", "ModelInputSize": 320, "Confidence": 0.5, "IoU": 0.45 },
                "DalrezaSingleDetectFront": { "Version": "t1", "ModelInputSize": 64, "Confidence": 0.5, "IoU": 0.45 },
                "DalrezaSingleDetectBack": { "Version": "t1", "ModelInputSize": 64, "Confidence": 0.5, "IoU": 0.45 }
              },
              "Detect": { "Diameter": 1.28, "XTolerance": 4, "YTolerance": 4 },
              "BaseFrame": { "Preprocess": "{{preprocess}}", "Mean": [0, 0, 0], "Std": [1, 1, 1], "WarmupIterations": 1 }
            }
            """);
        // A 6.4 mm sensor over 640 pixels at magnification 1 is 0.01 mm per pixel, so the 1.28 mm
        // tray diameter is 128 frame pixels.
        File.WriteAllText(station.Config("opticssettings.json"), """
            { "Lens": { "Magnification": 1 },
              "Camera": { "SensorWidth": 6.4, "SensorHeight": 6.4, "ResolutionWidth": 640, "ResolutionHeight": 640 } }
            """);
        File.WriteAllText(station.Config("commonsettings.json"), """
            { "Tray": { "InnerWidth": 5.76, "InnerHeight": 6.24, "Diameter": 1.28 } }
            """);
        if (withModels)
        {
            var models = Directory.CreateDirectory(Path.Combine(station.Root, "Models")).FullName;
            // File names are code_version, matching the t1 versions above. Grid(320, 32, 16, 5)
            // gives (320−32)/16+1 = 19 cells a side, 361 anchors and five features. The circle
            // models add a zero class for six features, and the single-detect models have one
            // 64-pixel box over a 64 input with seven.
            File.WriteAllBytes(Path.Combine(models, "TrayTemplateInfo_t1.onnx"),
                OnnxModels.Grid(320, 32, 16, 5, anchorMajorTemplateModel));
            foreach (var name in new[] { "CircleCutFront", "CircleCutBack" })
                File.WriteAllBytes(Path.Combine(models, name + "_t1.onnx"), OnnxModels.Grid(320, 32, 16, 6));
            foreach (var name in new[] { "DalrezaSingleDetectFront", "DalrezaSingleDetectBack" })
                File.WriteAllBytes(Path.Combine(models, name + "_t1.onnx"), OnnxModels.Grid(64, 64, 64, 7));
        }

        return await station.StartAsync();
    }

    /// <summary>
    /// 发出一帧检测照片，收集处理器处理完时送来的检测结果消息
    /// </summary>
    public static async Task<List<InspectionResultMessage>> InspectAsync(byte[] frame, SurfaceType surface)
    {
        var results = new List<InspectionResultMessage>();
        using var subscription = MessageBus.Current.Listen<InspectionResultMessage>().Subscribe(m =>
        {
            // Locked because messages can be added from handler threads while the test thread
            // copies the list below.
            lock (results)
                results.Add(m);
        });
        // Next is called before sending, so the first result is not missed; the list subscription
        // above also keeps any later ones.
        var first = TestStation.Next<InspectionResultMessage>();
        MessageDispatcher.Current.Send(new InspectionTakePhotoGrabbedMessage(1, frame)
        {
            Width = Size, Height = Size, PixelType = PixelType.Mono8, TrayId = "T1", WorkpieceIndex = 3,
            SurfaceType = surface
        });
        await first.WaitAsync(Waits.Timeout);
        // After the first message arrives, WhenHandledAsync waits for every handler of the photo,
        // so results published late are still in the copy.
        await MessageDispatcher.Current.WhenHandledAsync();
        lock (results)
            return [.. results];
    }
}
