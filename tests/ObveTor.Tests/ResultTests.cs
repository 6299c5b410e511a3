/*
 * Tests DetectionResultManager and InspectionResultCache. Results are accepted only for
 * workstations passed to StartDetection. Each slot needs both a Front and a Back result before the
 * tray counts as complete, and completion stays set after a stop until the next start. The ROI
 * comes from the recipe's tray model, and slot bounds survive a restart. A cavity recorded Empty
 * is answered from the cache, without a model. Result builds one-surface YOLO results with one
 * detection per class name on a 40×40 image.
 */
using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using ObveTor.Core.manager;
using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Enums.Tray;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Inspect;
using ReactiveUI;
using SixLabors.ImageSharp;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 检测结果：DetectionResultManager 的结果缓存、完成锁存与空位复用
/// </summary>
[Collection("Station")]
public class ResultTests
{
    [Fact]
    public async Task BothSurfacesOfEveryCavity_CompleteTheTrayUntilTheNextStart()
    {
        await using var station = await new TestStation().StartAsync();
        var manager = station.Get<DetectionResultManager>();
        // The current recipe's ValidSlotCount is how many slots need both surfaces before
        // IsAllCompleted turns true.
        var slots = station.Get<RecipeManage>().Current.TrayTemplate.ValidSlotCount;
        var uiMessages = new List<InspectionResultUiMessage>();
        using var listening = MessageBus.Current.Listen<InspectionResultUiMessage>().Subscribe(uiMessages.Add);

        manager.StartDetection([1]);
        for (var slot = 0; slot < slots; slot++)
        {
            manager.AppendResult(Result("Circle"), 1, "A", slot, SurfaceType.Front, TimeSpan.Zero);
            // After only the Front of a slot the tray is not complete, even on the last slot,
            // because that slot's Back is still missing.
            Assert.False(manager.IsAllCompleted());
            manager.AppendResult(Result(), 1, "A", slot, SurfaceType.Back, TimeSpan.Zero);
        }

        // Each appended surface yields one UI message, so there are 2 × slots. The last one is for
        // slot slots−1 and is Ok, because its surfaces held Circle and nothing.
        Assert.Equal(2 * slots, uiMessages.Count);
        Assert.Equal((slots - 1, InspectStatus.Ok), (uiMessages[^1].Result.WorkpieceIndex, uiMessages[^1].Result.Status));
        Assert.True(manager.IsAllCompleted());
        Assert.NotNull(manager.Get(1, "A", 0));
        Assert.Null(manager.Get(1, "B", 0));

        // Stopping keeps the completed state; only the following StartDetection clears it.
        manager.StopDetection(SystemOperation.Stop);
        Assert.True(manager.IsAllCompleted());
        manager.StartDetection([1]);
        Assert.False(manager.IsAllCompleted());
    }

    [Fact]
    public async Task ResultsBeforeTheStartOrForAWorkstationNotStarted_AreRefusedAndLogged()
    {
        await using var station = await new TestStation().StartAsync();
        var manager = station.Get<DetectionResultManager>();
        var uiMessages = new List<InspectionResultUiMessage>();
        using var listening = MessageBus.Current.Listen<InspectionResultUiMessage>().Subscribe(uiMessages.Add);
        string[] lines;
        using (var log = new LogSink())
        {
            // Sent before StartDetection, so it is refused and logged as not started, naming
            // workstation 1 and workpiece 0.
            manager.AppendResult(Result("Circle"), 1, "A", 0, SurfaceType.Front, TimeSpan.Zero);
            manager.StartDetection([1]);
            // Workstation 2 was not passed to StartDetection, so this result is refused and logged
            // as having no tray there.
            manager.AppendResult(Result("Circle"), 2, "A", 0, SurfaceType.Front, TimeSpan.Zero);
            lines = log.Lines;
        }

        Assert.Empty(uiMessages);
        Assert.Null(manager.Get(1, "A", 0));
        Assert.Contains(lines, m => m.StartsWith("检测未开始") && m.Contains("工位1第 0 个工件"));
        Assert.Contains("工位2上没有托盘", lines);
    }

    [Fact]
    public async Task RoiFollowsTheRecipeTrayModel_AndSlotBoxesOutliveARestartOfTheSameRecipe()
    {
        await using var station = await new TestStation().StartAsync();
        var manager = station.Get<DetectionResultManager>();
        Assert.Equal(247.5, manager.GetROI()); // 随附配方的托盘型号 5009AL1

        manager.StartDetection([1]);
        // Bounds set for slot 4 after the first start are still there after the second start with
        // the same recipe, while slot 5 was never set and reads null.
        manager.AddSlotBounds(4, new Rectangle(10, 20, 30, 30));
        manager.StartDetection([1]);

        Assert.Equal(new Rectangle(10, 20, 30, 30), manager.GetSlotBounds(4));
        Assert.Null(manager.GetSlotBounds(5));
    }

    /// <summary>
    /// 两面目标得出的结论：缺陷 Ng 优先，其次未知（含未知类别名），再次空位，其余 Ok；
    /// 检测结果消息（SaveRouter 读取其结论）对同样的目标得出同样的结论
    /// </summary>
    [Theory]
    [InlineData("Circle", "", "Ok")]
    [InlineData("Empty", "Dot", "Ng")]
    [InlineData("Unknown", "Damage", "Ng")]
    [InlineData("Empty", "Unknown", "Unknown")]
    [InlineData("Circle", "Scratch", "Unknown")]
    [InlineData("Circle", "Empty", "Empty")]
    [InlineData("Empty", null, "Empty")]
    public void Status_FollowsTheDetectionsOfBothSurfaces(string front, string? back, string expected)
    {
        // Reading the rows: Dot and Damage give Ng even beside Empty or Unknown, Scratch gives
        // Unknown beside Circle, and Empty outranks a plain Circle.
        var cache = new InspectionResultCache();
        cache.Reset([1]);
        cache.AppendResult(Result(front), 1, "A", 0, SurfaceType.Front, TimeSpan.Zero);
        // A null back leaves only the Front result, so the status comes from that surface alone;
        // for example, Empty alone stays Empty.
        if (back != null)
            cache.AppendResult(Result(back), 1, "A", 0, SurfaceType.Back, TimeSpan.Zero);

        Assert.Equal(expected, cache.GetById(1).GetResult(0).Status.Code);
        // Result(front, back ?? "") puts both surfaces' names into one result, because empty names
        // are dropped, so the message's own status must match the cache's two-surface verdict.
        var oneSurface = new InspectionResultMessage(Result(front, back ?? "")) { SurfaceType = SurfaceType.Front };
        Assert.Equal(expected, oneSurface.InspectionResult.Status.Code);
    }

    [Fact]
    public async Task ACavityRecordedEmpty_IsReusedByItsNextPhotoWithoutAModel()
    {
        await using var station = await new TestStation().StartAsync();
        var manager = station.Get<DetectionResultManager>();
        manager.StartDetection([1]);
        var empty = Result("Empty");
        manager.AppendResult(empty, 1, "A", 2, SurfaceType.Front, TimeSpan.Zero);
        // Next is called before the photo is sent, so it is already waiting when the result
        // message is published.
        var sent = TestStation.Next<InspectionResultMessage>();

        // The Back photo of slot 2 on the same tray arrives after its Front was recorded Empty.
        MessageDispatcher.Current.Send(new InspectionTakePhotoGrabbedMessage(1, new byte[64 * 64])
        {
            TrayId = "A", WorkpieceIndex = 2, SurfaceType = SurfaceType.Back, Width = 64, Height = 64,
            PixelType = PixelType.Mono8
        });
        var message = await sent.WaitAsync(Waits.Timeout);

        // The message carries the cached result object itself. Its 40×40 size, 1600 bytes in
        // Mono8, comes from that result's ImageSize, not from the 64×64 photo.
        Assert.Same(empty, message.Result);
        Assert.Equal((2, SurfaceType.Back, InspectStatus.Empty), (message.WorkpieceIndex, message.SurfaceType, message.InspectionResult.Status));
        Assert.Equal((40, 40 * 40), (message.Width, message.Image.Length));
    }

    /// <summary>
    /// 一面的检测结果：每个类别名一个目标，图像 40×40
    /// </summary>
    private static YoloResult<Detection> Result(params string[] names)
    {
        // Empty names are filtered out, so Result() and Result("") both give no detections; every
        // detection has class id 0 and differs only in its name.
        var detections = names.Where(n => n != "")
            .Select(n => new Detection { Name = new YoloName(0, n), Confidence = 0.9f, Bounds = new Rectangle(5, 5, 30, 30) })
            .ToArray();
        return new YoloResult<Detection>(detections) { ImageSize = new Size(40, 40) };
    }
}
