/*
 * Runs a console station. StartAsync builds the container and registers, initializes and loads the
 * modules, and RunAsync then reads input lines and turns each command into the camera or
 * inspection message the UI would send. While commands run, bus subscriptions keep the newest
 * frame of each camera for snapshot and template, and every inspection result is printed, recorded
 * and submitted for saving. ExecuteAsync waits for the dispatcher's handlers before printing ok,
 * so the next command is read only after the previous one is handled. On quit or end of input,
 * cameras shut down, pending images are flushed and the disk monitor is disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ObveTor.Core.manager;
using ObveTor.Core.Register;
using ObveTor.Core.Save;
using ObveTor.DB.Service;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Messaging.Messages.Optics;
using Raynova.Baselib.Messaging.Requests;
using Raynova.Baselib.Messaging.Response;
using Raynova.Baselib.Module;
using ReactiveUI;
using Serilog;

namespace ObveTor.Station;

/// <summary>
/// 工作站启动程序：建立容器并加载各模块，再逐行读取命令，发送界面会发的消息并打印回来的结果。
/// </summary>
public static class Program
{
    /// <summary>
    /// Each command line here also serves as a lookup key: ExecuteAsync finds a command's syntax as
    /// the trimmed line that starts with the command word and a space. A new command must therefore
    /// be listed here with text after its name, or it is treated as unknown.
    /// </summary>
    private const string Usage = """
        命令：
          browse <camera> [purpose]   连续取图浏览（purpose：Inspection、TemplateExtract、OpticalDetect、TrayBrowse）
          hard <camera> <exposure>    硬触发取图，曝光时间单位 µs
          soft <camera> <exposure>    软触发取图，曝光时间单位 µs
          trigger <camera>            软触发一次
          stop <camera>               停止取图
          exposure <camera> <µs>      设置曝光时间
          snapshot <camera> [roi]     保存相机最近送来的一帧（roi：只保留中心圆）
          template <camera>           由相机最近送来的一帧计算托盘模板尺寸
          inspect                     所有相机开始检测
          halt                        所有相机停止检测
          quit                        关闭相机并退出
        """;

    /// <summary>
    /// The first argument, if given, is the program root; otherwise the executable's directory is
    /// used. A normal run returns 0, and an exception propagates only after the log is flushed.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        try
        {
            await RunAsync(args.Length > 0 ? args[0] : AppContext.BaseDirectory, Console.In, Console.Out);
            return 0;
        }
        finally
        {
            // Flushes the console log even when RunAsync throws.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// 启动工作站，执行命令直到 quit 或输入结束，然后关闭相机、写完待存的 NG 图像并停止磁盘监控。
    /// </summary>
    /// <param name="root">程序根目录（Config/、Models/ 所在）</param>
    private static async Task RunAsync(string root, TextReader input, TextWriter output)
    {
        // Disposing the provider when the method returns disposes the container's singletons,
        // which happens after the shutdown steps at the end.
        await using var provider = await StartAsync(root);
        var results = provider.GetRequiredService<DetectionResultManager>();
        var saveRouter = provider.GetRequiredService<SaveRouter>();
        var diskMonitor = provider.GetRequiredService<DiskMonitor>();
        diskMonitor.Start();

        // 各相机最近送来的一帧，供 snapshot 与 template 使用
        var lastFrames = new ConcurrentDictionary<int, PhotoCapturedMessageBase>();
        // The subscriptions live until the method returns. The four photo messages share one
        // dictionary keyed by camera id, so a newer frame of any purpose replaces the older one.
        using var subscriptions = new System.Reactive.Disposables.CompositeDisposable(
            MessageBus.Current.Listen<InspectionTakePhotoGrabbedMessage>().Subscribe(m => lastFrames[m.CameraId] = m),
            MessageBus.Current.Listen<TemplateExtractPhotoGrabbedMessage>().Subscribe(m => lastFrames[m.CameraId] = m),
            MessageBus.Current.Listen<OpticalDetectPhotoGrabbedMessage>().Subscribe(m => lastFrames[m.CameraId] = m),
            MessageBus.Current.Listen<TrayBrowsePhotoGrabbedMessage>().Subscribe(m => lastFrames[m.CameraId] = m),
            MessageBus.Current.Listen<InspectionResultMessage>().Subscribe(m =>
            {
                output.WriteLine(
                    $"result workstation={m.WorkstationId} tray={m.TrayId} slot={m.WorkpieceIndex} surface={m.SurfaceType?.Code} " +
                    $"status={m.InspectionResult.Status?.Code} detections={m.Result.Count}");
                // Each result is first printed, then appended to the result manager and then
                // handed to the save router.
                results.AppendResult(m.Result, m.WorkstationId, m.TrayId, m.WorkpieceIndex, m.SurfaceType, m.TakePhoto);
                saveRouter.Submit(m);
            }));

        output.WriteLine("就绪；请输入命令（help 列出全部命令）");
        // Reading stops at end of input, when ReadLineAsync returns null, as well as on quit.
        while (await input.ReadLineAsync() is { } line)
        {
            // Splitting drops repeated spaces, so a blank or all-space line gives no words and is
            // skipped.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "quit")
                break;
            await ExecuteAsync(words, provider, lastFrames, output);
        }

        // Cameras are shut down before the save router flushes the images it still holds, and the
        // disk monitor is disposed last.
        await provider.GetRequiredService<CameraManager>().ShutdownAsync();
        saveRouter.FlushForShutdown();
        diskMonitor.Dispose();
    }

    /// <summary>
    /// 建立容器，注册各模块，把容器交给消息派发器，再初始化并加载各模块；某模块失败时记录日志并继续。
    /// </summary>
    /// <param name="root">程序根目录（Config/、Models/ 所在）</param>
    public static async Task<ServiceProvider> StartAsync(string root)
    {
        var services = new ServiceCollection();
        services.AddSingleton(new PathManager(root));
        services.AddSingleton<JsonStore>();
        services.AddSingleton<IRecipeService, RecipeService>();
        services.AddSingleton<ITrayTemplateService, TrayTemplateService>();
        // SaveSettings is built by a factory so that its file is loaded once, on first resolve,
        // before any consumer receives the instance.
        services.AddSingleton(sp =>
        {
            var saveSettings = new SaveSettings(sp.GetRequiredService<PathManager>());
            saveSettings.Load();
            return saveSettings;
        });
        services.AddSingleton<SaveRouter>();
        services.AddSingleton<DiskMonitor>();
        // The same module order is used for registration, initialization and loading.
        IModule[] modules = [new BaseModule(), new OpticsModule(), new AiModule()];
        foreach (var module in modules)
            module.Register(services);

        var provider = services.BuildServiceProvider();
        // The dispatcher is handed the provider and the service list before any module initializes
        // or loads.
        MessageDispatcher.Current.Initialize(provider, services);
        // Every module is initialized before any is loaded. A failure is logged and the remaining
        // modules still run, so the station can start with a module missing.
        foreach (var module in modules)
            await TryAsync(() => module.Initialize(provider), $"{module.GetType().Name} 初始化失败");
        foreach (var module in modules)
            await TryAsync(() => module.LazyLoadAsync(provider), $"{module.GetType().Name} 加载失败");
        return provider;
    }

    /// <summary>
    /// 执行一条命令；写法不对时打印该命令的写法。
    /// </summary>
    private static async Task ExecuteAsync(string[] words, ServiceProvider provider,
        ConcurrentDictionary<int, PhotoCapturedMessageBase> lastFrames, TextWriter output)
    {
        // Finds the syntax line by its command word. For example, 'stop' matches the stop line,
        // while an unknown word such as 'help' matches none, so the whole list is printed.
        var usage = Usage.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(words[0] + " "));
        if (usage == null)
        {
            output.WriteLine(Usage);
            return;
        }

        var camera = 0;
        long exposure = 0;
        // Only browse takes a purpose. An explicit third word is looked up by code and gives null
        // if unknown; without one, browse defaults to TrayBrowse. Every other command uses
        // Inspection.
        var purpose = words[0] != "browse" ? CapturePurpose.Inspection
            : words.Length > 2 ? BaseEnum.OfCode<CapturePurpose>(words[2]) : CapturePurpose.TrayBrowse;
        // Rejects the command in three cases: a command other than inspect and halt has a missing
        // or non-integer camera word; the browse purpose is unknown; or hard, soft or exposure
        // lacks a valid long exposure. For example, 'hard 2 abc' fails the exposure parse and
        // prints the hard syntax.
        if (words[0] is not ("inspect" or "halt") && (words.Length < 2 || !int.TryParse(words[1], out camera)) || purpose == null ||
            words[0] is "hard" or "soft" or "exposure" && (words.Length < 3 || !long.TryParse(words[2], out exposure)))
        {
            output.WriteLine("用法：" + usage);
            return;
        }

        var cameras = provider.GetRequiredService<CameraManager>();
        var results = provider.GetRequiredService<DetectionResultManager>();
        switch (words[0])
        {
            case "inspect":
                // Detection is started for every camera id taken from the serial-number map keys,
                // before the cameras begin inspecting; the save router is then told a new tray has
                // started.
                results.StartDetection([.. provider.GetRequiredService<OpticsSettings>().Optics.CameraSns.Keys]);
                await cameras.StartInspectAsync();
                provider.GetRequiredService<SaveRouter>().OnTraySwitch();
                break;
            case "halt":
                // Cameras stop inspecting before the result manager stops detection.
                await cameras.StopInspectAsync();
                results.StopDetection(SystemOperation.Stop);
                break;
            case "browse":
                Send(new CameraOperationMessage(camera, CameraOperation.StartGrabbing, purpose, 0));
                break;
            case "hard":
                Send(new CameraOperationMessage(camera, CameraOperation.StartCaptureTriggerHard, purpose, exposure));
                break;
            case "soft":
                Send(new CameraOperationMessage(camera, CameraOperation.StartCaptureTriggerSoft, purpose, exposure));
                break;
            case "trigger":
                Send(new CameraOperationMessage(camera, CameraOperation.SoftTrigger, purpose, 0));
                break;
            case "stop":
                Send(new CameraOperationMessage(camera, CameraOperation.StopGrabbing, purpose, 0));
                break;
            case "exposure":
                Send(new CameraParameterSetMessage(camera, "ExposureTime", exposure));
                break;
            // This guarded case comes first, so snapshot or template without a stored frame prints
            // a message and returns without the handler wait or ok.
            case "snapshot" or "template" when !lastFrames.TryGetValue(camera, out _):
                output.WriteLine($"相机 {camera} 尚未送来图像");
                return;
            case "snapshot":
                var frame = lastFrames[camera];
                // The roi option counts only when the third word is exactly 'roi'.
                Send(new SnapshotMessage
                {
                    CameraId = camera, Image = frame.Image, PixelType = frame.PixelType,
                    Width = frame.Width, Height = frame.Height, IsRoi = words.Length > 2 && words[2] == "roi"
                });
                break;
            case "template":
                frame = lastFrames[camera];
                // Template is a request and response call: its outcome is printed directly and the
                // method returns without the handler wait or ok.
                var response = await MessageDispatcher.Current.Request<CalculateTemplateSizeRequest, CommonResponse<object>>(
                    new CalculateTemplateSizeRequest { Image = frame.Image, Width = frame.Width, Height = frame.Height });
                // Only the first line of a failure message is printed.
                output.WriteLine(response.Success ? "template " + JsonConvert.SerializeObject(response.Data) : "托盘模板尺寸计算失败：" + response.Message.Split('\n')[0]);
                return;
        }

        // 处理器异步执行：等它们处理完再读下一条命令
        await MessageDispatcher.Current.WhenHandledAsync();
        output.WriteLine("ok");
    }

    /// <summary>
    /// Every command except template is a one-way send through the shared dispatcher.
    /// </summary>
    private static void Send<T>(T message) => MessageDispatcher.Current.Send(message);

    /// <summary>
    /// Runs one module step and logs any exception under the given message instead of rethrowing
    /// it.
    /// </summary>
    private static async Task TryAsync(Func<Task> action, string failure)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, failure);
        }
    }
}
