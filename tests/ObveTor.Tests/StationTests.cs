/*
 * Runs Program.Main in-process against a TestStation whose camera 1 is a simulated camera built
 * from PNG frames. Commands are fed through standard input and the printed output is checked.
 * Other tests load the recipe store from a hand-written recipes.json. Others load the shipped
 * common, AI, optics and motion settings, checking lookups, password persistence and that clones
 * do not share mutable groups. Each test gets its own station, disposed through IAsyncLifetime.
 */
using System.Text.RegularExpressions;
using ObveTor.Core.manager;
using ObveTor.Tests.Support;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Motion;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.UserInfo;
using Raynova.Baselib.Module;
using ReactiveUI;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 启动程序：在进程内运行 Program.Main，标准输入输出重定向；相机 1 为 MVS_SIM_DIR 下两帧 PNG 的替身相机。
/// </summary>
[Collection("Station")]
public class StationTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test gets a fresh station root;
    /// DisposeAsync below tears it down.
    /// </summary>
    private readonly TestStation _station = new();

    public StationTests()
    {
        // 相机 1 的序列号取自随程序发布的设置
        SimCameras.Create(Path.Combine(_station.Root, "cams"), "DA0000001", 640, 120, 200);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _station.DisposeAsync().AsTask();

    [Fact]
    public async Task Start_OpensCamera_TakesCommands_AndShutsDownOnQuit()
    {
        // template 与 snapshot 等软触发的那一帧送到并检测完再敲；halt 等检测中两次触发的结果都记入结果管理
        Task? frame = null, inspected = null;
        // Incremented with Interlocked because UI result messages can arrive on a thread other
        // than the one that reads it in the line callback.
        var recorded = 0;
        // Holds the subscription made when inspect is read, and disposes it when the test ends.
        using var recording = new System.Reactive.Disposables.SerialDisposable();
        // The callback lets the test hold back the next command. After template, it waits until
        // the soft-triggered frame has arrived and been inspected; on halt, it waits until the two
        // triggers after inspect have both been recorded.
        var (exitCode, output) = await _station.RunMainAsync(
            "exposure 1 5000\nsoft 1 5000\ntrigger 1\ntemplate 1\nsnapshot 1\nstop 1\ninspect\ntrigger 1\ntrigger 1\nhalt\ntrigger 1\nquit\nstop 1\n", line =>
            {
                // ??= creates each waiter only once, on the first line, well before any command
                // can produce the message.
                frame ??= TestStation.Next<InspectionTakePhotoGrabbedMessage>();
                inspected ??= TestStation.Next<InspectionResultMessage>();
                if (line.StartsWith("template"))
                    Task.WaitAll([frame, inspected], Waits.Timeout);
                if (line == "inspect")
                    recording.Disposable = MessageBus.Current.Listen<InspectionResultUiMessage>().Subscribe(_ => Interlocked.Increment(ref recorded));
                if (line == "halt")
                    Waits.Until(() => recorded == 2).Wait();
            });

        Assert.Equal(0, exitCode);
        Assert.Contains("相机 1 已准备就绪", output);
        // 没有模型文件：预热失败被记录，程序照常接受命令
        Assert.Contains("预热失败", output);
        // Only lines that are exactly ok after trimming are counted, so log lines that merely
        // contain ok do not inflate the total.
        Assert.Equal(10, output.Split('\n').Count(l => l.Trim() == "ok"));
        // 软触发的一帧经检测（无模型时为 Unknown 兜底）作为一行结果打印；检测未开始时不记入结果
        Assert.Contains("result workstation=1 tray= slot=0", output);
        Assert.Contains("status=Unknown", output);
        Assert.Contains("检测未开始", output);
        // template 与 snapshot 用的是相机最近送来的那一帧
        Assert.Contains("托盘模板尺寸计算失败", output);
        Assert.Single(Directory.GetFiles(Path.Combine(_station.Root, "Images", "Snapshot"), "*.png", SearchOption.AllDirectories));
        // inspect 之后的两个结果属同一托盘，退出时其图像已写盘；halt 之后的软触发被拒
        var trays = Regex.Matches(output, "result workstation=1 tray=([0-9a-f]{32}) ").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, trays.Length);
        Assert.Single(trays.Distinct());
        // The path the saved image is expected at is ImageRoot, then SavingImage, then the date as
        // yyyyMMdd, the tray id, the workstation, the surface and the slot file.
        Assert.True(File.Exists(Path.Combine(_station.Root, "Images", "SavingImage", DateTime.Now.ToString("yyyyMMdd"), trays[0], "1", "Front", "0.png")));
        Assert.Contains("相机1软触发失败", output);
        Assert.Contains("光学资源已完全释放", output);
        // 相机命令本身不报错；错误日志只来自缺模型的预热与检测，和 halt 之后的软触发
        Assert.All(output.Split('\n').Where(l => l.Contains(" ERR]")),
            l => Assert.True(l.Contains("预热失败") || l.Contains("检测失败") || l.Contains("提取中心圆失败") || l.Contains("软触发失败"), l));
    }

    [Fact]
    public async Task MalformedLine_PrintsHowItIsWritten_AndGoesOn()
    {
        // Each malformed line prints its usage text, and the unknown command fly prints the
        // command list; of the five lines only stop 1 answers ok.
        var (exitCode, output) = await _station.RunMainAsync("soft 1\nexposure one 5000\nbrowse 1 Nowhere\nfly 1\nstop 1\n");

        Assert.Equal(0, exitCode);
        Assert.Contains("用法：soft <camera> <exposure>", output);
        Assert.Contains("用法：exposure <camera> <µs>", output);
        Assert.Contains("用法：browse <camera> [purpose]", output);
        Assert.Contains("命令：", output);
        // 之后的命令照常执行，输入结束时关闭相机
        Assert.Single(output.Split('\n'), l => l.Trim() == "ok");
        Assert.Contains("光学资源已完全释放", output);
    }

    [Fact]
    public async Task RecipeStore_CurrentIsTheRecipeWithStatusCurrent()
    {
        // The second entry carries Status Current and becomes Current even though it is not first
        // in the file.
        File.WriteAllText(_station.Config("recipes.json"), """
            [ { "Id": "old", "CameraRecipes": { "1": { "ExposureTime": 100 } } },
              { "Id": "now", "Status": "Current", "CameraRecipes": { "1": { "ExposureTime": 7000 } },
                "TrayTemplate": { "Model": "5009AL2", "Diameter": 9.5, "ValidSlotCount": 40 } } ]
            """);
        // With traytemplates.json deleted, TrayTemplates loads as an empty collection rather than
        // failing.
        File.Delete(_station.Config("traytemplates.json"));

        var recipes = (await _station.StartAsync()).Get<RecipeManage>();

        Assert.Equal(2, recipes.Recipes.Count);
        Assert.Equal("now", recipes.Current!.Id);
        Assert.Equal(7000, recipes.Current.CameraRecipes[1].ExposureTime);
        Assert.Equal(40, recipes.Current.TrayTemplate!.ValidSlotCount);
        // 缺少的数据文件读作空集合
        Assert.Empty(recipes.TrayTemplates);
    }

    [Fact]
    public void ShippedSettings_LoadAndTheirMembersWork()
    {
        // The settings classes are loaded straight from the station root's files, without starting
        // the station.
        var pathManager = new PathManager(_station.Root);
        var common = new CommonSettings(pathManager);
        common.Load();
        Assert.Equal("Images", common.System.ImageRoot);
        common.Users["operator"] = new User { PasswordHash = "old" };
        var clone = common.Clone();
        clone.Users.Remove("operator");
        // 用户名按小写查找，改后整份设置写回文件；克隆的用户集合是新的
        common.ResetPassword("Operator", "new");
        common.ResetPassword("nobody", "x");
        var reloaded = new CommonSettings(pathManager);
        reloaded.Load();
        Assert.Equal("new", reloaded.Users["operator"].PasswordHash);
        Assert.Single(reloaded.Users);

        var ai = new AiSettings(pathManager);
        ai.Load();
        ai.Validate();
        // 五个模型组都在；版本决定文件名
        Assert.All(BaseEnum.GetAll<AiModelType>(), type =>
            Assert.Equal(Path.Combine(_station.Root, "Models", type.Code + ".onnx"), ai.GetModelPath(type)));
        ai.ModelParameters[AiModelType.CircleCutFront.Code].Version = "v2";
        Assert.EndsWith("CircleCutFront_v2.onnx", ai.GetModelPath(AiModelType.CircleCutFront));
        // 缺少的模型组：参数取默认值，而模型路径报错
        ai.ModelParameters.Remove(AiModelType.TrayTemplateInfo.Code);
        Assert.Equal(new ModelParameter().ModelInputSize, ai.GetModelParameter(AiModelType.TrayTemplateInfo).ModelInputSize);
        Assert.Throws<KeyNotFoundException>(() => ai.GetModelPath(AiModelType.TrayTemplateInfo));

        var optics = new OpticsSettings(pathManager);
        optics.Load();
        // 默认配方按相机号，物距取镜头标称物距；克隆不与原设置共用参数组
        var defaults = optics.GetDefaultCameraRecipes();
        Assert.Equal(optics.Lens.ObjectDistanceNominal, defaults[1].ObjectDistance);
        Assert.Equal(defaults.Keys, optics.GetDefaultLightRecipes().Keys);
        Assert.Equal(optics.Optics.CameraSns[1], optics.GetCameraMetaData(1).CameraSn);
        var opticsClone = optics.Clone();
        opticsClone.Camera.ExposureTimeNominal++;
        Assert.NotEqual(optics.Camera.ExposureTimeNominal, opticsClone.Camera.ExposureTimeNominal);

        var motion = new MotionSettings(pathManager);
        motion.Load();
        var motionClone = motion.Clone();
        // Changing the clone's Lens axis leaves the original at axis 1, which is the axis the
        // focus sweep moves.
        motionClone.AxisPoint(DalrezaAxesType.Lens).AxisNo = 5;
        Assert.Equal(1, motion.AxisPoint(DalrezaAxesType.Lens).AxisNo);
    }
}
