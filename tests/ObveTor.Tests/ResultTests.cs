using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using Microsoft.Extensions.DependencyInjection;
using ObveTor.Core.manager;
using ObveTor.Core.Register;
using ObveTor.DB.Service;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Enums.Tray;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Inspect;
using Raynova.Baselib.Module;
using ReactiveUI;
using Serilog;
using Serilog.Core;
using Serilog.Events;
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
        await using var station = await StartAsync();
        var manager = station.Results;
        var slots = station.Slots;
        var uiMessages = new List<InspectionResultUiMessage>();
        using var listening = MessageBus.Current.Listen<InspectionResultUiMessage>().Subscribe(uiMessages.Add);

        manager.StartDetection([1]);
        for (var slot = 0; slot < slots; slot++)
        {
            manager.AppendResult(Result("Circle"), 1, "A", slot, SurfaceType.Front, TimeSpan.Zero);
            Assert.False(manager.IsAllCompleted());
            manager.AppendResult(Result(), 1, "A", slot, SurfaceType.Back, TimeSpan.Zero);
        }

        Assert.Equal(2 * slots, uiMessages.Count);
        Assert.Equal((slots - 1, InspectStatus.Ok), (uiMessages[^1].Result.WorkpieceIndex, uiMessages[^1].Result.Status));
        Assert.True(manager.IsAllCompleted());
        Assert.NotNull(manager.Get(1, "A", 0));
        Assert.Null(manager.Get(1, "B", 0));

        manager.StopDetection(SystemOperation.Stop);
        Assert.True(manager.IsAllCompleted());
        manager.StartDetection([1]);
        Assert.False(manager.IsAllCompleted());
    }

    [Fact]
    public async Task ResultsBeforeTheStartOrForAWorkstationNotStarted_AreRefusedAndLogged()
    {
        await using var station = await StartAsync();
        var manager = station.Results;
        var uiMessages = new List<InspectionResultUiMessage>();
        using var listening = MessageBus.Current.Listen<InspectionResultUiMessage>().Subscribe(uiMessages.Add);
        var log = new LogSink();
        var previous = Log.Logger;
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(log).CreateLogger();
        try
        {
            manager.AppendResult(Result("Circle"), 1, "A", 0, SurfaceType.Front, TimeSpan.Zero);
            manager.StartDetection([1]);
            manager.AppendResult(Result("Circle"), 2, "A", 0, SurfaceType.Front, TimeSpan.Zero);
        }
        finally
        {
            Log.Logger = previous;
        }

        Assert.Empty(uiMessages);
        Assert.Null(manager.Get(1, "A", 0));
        Assert.Contains(log.Messages, m => m.StartsWith("检测未开始") && m.Contains("工位1第 0 个工件"));
        Assert.Contains("工位2上没有托盘", log.Messages);
    }

    [Fact]
    public async Task RoiFollowsTheRecipeTrayModel_AndSlotBoxesOutliveARestartOfTheSameRecipe()
    {
        await using var station = await StartAsync();
        var manager = station.Results;
        Assert.Equal(247.5, manager.GetROI()); // 随附配方的托盘型号 5009AL1

        manager.StartDetection([1]);
        manager.AddSlotCenter(4, new Rectangle(10, 20, 30, 30));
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
        var cache = new InspectionResultCache();
        cache.Reset([1]);
        cache.AppendResult(Result(front), 1, "A", 0, SurfaceType.Front, TimeSpan.Zero);
        if (back != null)
            cache.AppendResult(Result(back), 1, "A", 0, SurfaceType.Back, TimeSpan.Zero);

        Assert.Equal(expected, cache.GetById(1).GetResult(0).Status.Code);
        var oneSurface = new InspectionResultMessage(Result(front, back ?? "")) { SurfaceType = SurfaceType.Front };
        Assert.Equal(expected, oneSurface.InspectionResult.Status.Code);
    }

    [Fact]
    public async Task ACavityRecordedEmpty_IsReusedByItsNextPhotoWithoutAModel()
    {
        await using var station = await StartAsync();
        var manager = station.Results;
        manager.StartDetection([1]);
        var empty = Result("Empty");
        manager.AppendResult(empty, 1, "A", 2, SurfaceType.Front, TimeSpan.Zero);
        var sent = new TaskCompletionSource<InspectionResultMessage>();
        using var listening = MessageBus.Current.Listen<InspectionResultMessage>().Subscribe(m => sent.TrySetResult(m));

        MessageDispatcher.Current.Send(new InspectionTakePhotoGrabbedMessage(1, new byte[64 * 64])
        {
            TrayId = "A", WorkpieceIndex = 2, SurfaceType = SurfaceType.Back, Width = 64, Height = 64,
            PixelType = PixelType.Mono8
        });
        var message = await sent.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Same(empty, message.Result);
        Assert.Equal((2, SurfaceType.Back, InspectStatus.Empty), (message.WorkpieceIndex, message.SurfaceType, message.InspectionResult.Status));
        Assert.Equal((40, 40 * 40), (message.Width, message.Image.Length));
    }

    /// <summary>
    /// 一面的检测结果：每个类别名一个目标，图像 40×40
    /// </summary>
    private static YoloResult<Detection> Result(params string[] names)
    {
        var detections = names.Where(n => n != "")
            .Select(n => new Detection { Name = new YoloName(0, n), Confidence = 0.9f, Bounds = new Rectangle(5, 5, 30, 30) })
            .ToArray();
        return new YoloResult<Detection>(detections) { ImageSize = new Size(40, 40) };
    }

    /// <summary>
    /// 像工作站启动那样建容器（程序目录及其随附的设置与配方、模块注册、派发器接管）
    /// </summary>
    private static async Task<Station> StartAsync()
    {
        var services = new ServiceCollection();
        services.AddSingleton(new PathManager(AppContext.BaseDirectory));
        services.AddSingleton<JsonStore>();
        services.AddSingleton<IRecipeService, RecipeService>();
        services.AddSingleton<ITrayTemplateService, TrayTemplateService>();
        IModule[] modules = [new BaseModule(), new OpticsModule(), new AiModule()];
        foreach (var module in modules)
            module.Register(services);
        var provider = services.BuildServiceProvider();
        MessageDispatcher.Current.Initialize(provider, services);
        await provider.GetRequiredService<RecipeManage>().LoadAsync();
        return new Station(provider);
    }

    private sealed class Station(ServiceProvider provider) : IAsyncDisposable
    {
        public DetectionResultManager Results => provider.GetRequiredService<DetectionResultManager>();

        public int Slots => provider.GetRequiredService<RecipeManage>().Current.TrayTemplate.ValidSlotCount;

        public async ValueTask DisposeAsync()
        {
            await provider.DisposeAsync();
            MessageDispatcher.Current.Initialize(new ServiceCollection().BuildServiceProvider(), new ServiceCollection());
        }
    }

    private sealed class LogSink : ILogEventSink
    {
        public List<string> Messages { get; } = [];

        public void Emit(LogEvent logEvent)
        {
            lock (Messages)
                Messages.Add(logEvent.RenderMessage());
        }
    }
}
