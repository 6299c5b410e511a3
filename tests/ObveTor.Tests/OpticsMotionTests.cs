/*
 * Exercises the optics stack. A simulated camera fed from a generated checkerboard PNG drives auto
 * exposure and a focus sweep over the lens axis. The optical-detect image source is fed frames
 * over the message bus. The motion manager is checked before and after the station starts the
 * card. The image quality analyzer is scored on synthetic sharp, blurred and clipped images.
 * Motion commands are observed through the console text the simulated SDK writes, which
 * CaptureConsoleAsync collects.
 */
using System.Text.RegularExpressions;
using ObveTor.Core.manager;
using ObveTor.Core.Optics;
using ObveTor.Tests.Support;
using OpenCvSharp;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Messaging.Messages.Optics;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Optics.Analysis;
using ReactiveUI;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// 自动曝光、对焦（镜头轴）与运控卡
/// </summary>
[Collection("Station")]
public class OpticsMotionTests
{
    [Fact]
    public async Task AutoExposureAndFocus_OnACameraBrowsingForOpticalDetect()
    {
        // 替身相机 DA0000001（随程序发布的设置中相机 1 的序列号）：一帧 640×480、灰度 80/176 的棋盘格，
        // 比随程序发布的 ROI（12mm ≈ 1739 像素）小
        await using var station = new TestStation();
        // The folder name is the camera serial, and MVS_SIM_DIR below points at its parent, so the
        // frame has to be written here before the station starts.
        var camera = Directory.CreateDirectory(Path.Combine(station.Root, "cams", "DA0000001")).FullName;
        using (var frame = new Mat(480, 640, MatType.CV_8UC1))
        {
            // The checkerboard uses 40-pixel squares alternating 80 and 176. For example, x=45,
            // y=10 gives 45/40+10/40 = 1, which is odd, so that pixel is 176.
            for (var y = 0; y < 480; y++)
                for (var x = 0; x < 640; x++)
                    frame.Set(y, x, (byte)((x / 40 + y / 40) % 2 == 0 ? 80 : 176));
            Cv2.ImWrite(Path.Combine(camera, "frame.png"), frame);
        }
        // Set before StartAsync so that the camera module started there can see the simulated
        // frames.
        Environment.SetEnvironmentVariable("MVS_SIM_DIR", Path.Combine(station.Root, "cams"));
        // 随程序发布的设置，只加快帧率、缩短物距扫描
        station.Edit("opticssettings.json", json =>
        {
            // A 100–102 distance range with the steps seen below gives exactly the three sweep
            // points 100, 101 and 102 that the assertion expects.
            json["Camera"]!["AcquisitionFrameRate"] = 30;
            (json["Lens"]!["ObjectDistanceMin"], json["Lens"]!["ObjectDistanceMax"]) = (100, 102);
        });

        await station.StartAsync();
        // 相机尚未送图：取不到图像的帧不计入，有效帧不足时该点无结果
        Assert.Equal((null, double.MaxValue), await station.Get<ExposureEvaluator>().EvaluateStableAsync(2000, 100, 64, 0, 1));
        // Grabbing for OpticalDetect is started only after the empty-evaluation check above, so
        // the frames feed the exposure and focus evaluations that follow.
        MessageDispatcher.Current.Send(new CameraOperationMessage(1, CameraOperation.StartGrabbing, CapturePurpose.OpticalDetect, 0));
        var detector = station.Get<OpticsAutoDetector>();

        // 目标灰度取中心曝光 2000μs 时的亮度；扫描点 100、2600、5100 中 2600 的亮度最接近它，相机停在该曝光
        var exposure = await detector.EvaluateByExposure(1, 2000);
        Assert.Equal(2600, exposure.ExposureTime);
        // The chosen exposure is also applied to the camera itself, as read back through
        // ReadAllParameters.
        Assert.Equal(exposure.ExposureTime, (await station.Get<CameraManager>()[1].ReadAllParameters()).ExposureTime);
        // 曝光合适的画面（10000μs）：曝光不变
        Assert.Equal(10000, (await detector.EvaluateByExposure(1, 10000)).ExposureTime);
        // 没有相机 7：不扫描，返回 null
        Assert.Null(await detector.EvaluateByExposure(7, 5000));

        // focus is assigned inside the lambda, so it is declared out here and read only after
        // CaptureConsoleAsync has awaited the action.
        ImageMetrics? focus = null;
        var moves = await CaptureConsoleAsync(async () =>
            focus = await detector.EvaluateByObjectDistance(1, exposure.ExposureTime, exposure.TargetMean));

        // 镜头轴（运动配置中的 Lens 轴，轴号 1）走遍 100-102，再回到最优物距
        var positions = Regex.Matches(moves, @"Move axis 1 to ([\d.]+) mm").Select(m => double.Parse(m.Groups[1].Value));
        Assert.Equal(new[] { 100, 101, 102, focus.ObjectDistance }, positions.ToArray());
        Assert.InRange(focus.ObjectDistance, 100, 102);
    }

    /// <summary>
    /// The source returns the first frame whose byte count fits a whole Mono8 image. For 4×3 that
    /// is 12 bytes, so the 24-byte Mono10 frame and the 6-byte frame are passed over, and the
    /// 12-byte array itself is returned.
    /// </summary>
    [Fact]
    public async Task ImageSource_TakesTheNextWholeMono8Frame_OrNullWhenNoneComesInTime()
    {
        var source = new OpticalDetectImageSource();
        // The capture starts before any frame is sent, so it is already waiting when the three
        // messages arrive.
        var capture = source.CaptureWholeAsync();
        var (mono10, half, whole) = (new byte[24], new byte[6], new byte[12]);
        MessageBus.Current.SendMessage(new OpticalDetectPhotoGrabbedMessage(1, mono10) { Width = 4, Height = 3, PixelType = PixelType.Mono10 });
        MessageBus.Current.SendMessage(new OpticalDetectPhotoGrabbedMessage(1, half) { Width = 4, Height = 3, PixelType = PixelType.Mono8 });
        MessageBus.Current.SendMessage(new OpticalDetectPhotoGrabbedMessage(1, whole) { Width = 4, Height = 3, PixelType = PixelType.Mono8 });

        var frame = await capture;
        Assert.Same(whole, frame.Value.pixels);
        Assert.Equal((4, 3), (frame.Value.width, frame.Value.height));
        // With no further frames sent, a second capture completes with null once its wait runs
        // out.
        Assert.Null(await source.CaptureWholeAsync());
    }

    [Fact]
    public async Task MotionManager_AnswersOnlyAfterTheModuleStartsTheCard()
    {
        // 运控卡未启动时不应答
        var idle = new MotionManager();
        // Before the module starts the card, moves and homing return false, the position is NaN
        // and the status is null, and Stop returns without throwing.
        Assert.False(idle.MoveAxis(1, 5, 10));
        Assert.False(idle.Home(1));
        Assert.True(double.IsNaN(idle.GetPosition(1)));
        Assert.Null(idle.GetAxisStatus(1));
        idle.Stop(1);

        // 启动时 OpticsModule 以运动配置启动运控卡
        await using var station = await new TestStation().StartAsync();
        var motion = station.Get<MotionManager>();

        // The commands run inside CaptureConsoleAsync because the simulated SDK reports each one
        // as a console line, which the Contains checks below match.
        var sdkOutput = await CaptureConsoleAsync(() =>
        {
            Assert.True(motion.MoveAxis(1, 5, 10));
            Assert.True(motion.Home(1));
            motion.Stop(1);
            return Task.CompletedTask;
        });
        Assert.Contains("Move axis 1 to 5 mm at 10 mm/s", sdkOutput);
        Assert.Contains("Homing axis 1", sdkOutput);
        Assert.Contains("Stop axis 1", sdkOutput);
        // These are the exact readings the simulated card reports, compared to 6 decimal places;
        // axis 2 reports IsOrigin true while axis 1 does not.
        Assert.Equal(124.45, motion.GetPosition(1), 6);
        var axis2 = motion.GetAxisStatus(2);
        Assert.Equal((2, 125.45, true), (axis2.AxisId, axis2.Position, axis2.IsOrigin));
        Assert.False(motion.GetAxisStatus(1).IsOrigin);
    }

    /// <summary>
    /// The 64×64 checker of 60 and 140 has a mean of (60+140)/2 = 100. With target 100 the exposure
    /// score is the full 100, and with target 160 it is lower. A 9×9 Gaussian blur lowers
    /// sharpness, edge strength and the overall score. Neither 60 nor 140 is clipped, so the clip
    /// ratio is 0.
    /// </summary>
    [Fact]
    public void Analyzer_ScoresExposureAgainstTheTargetAndSharpnessAgainstBlur()
    {
        const int size = 64;
        using var sharp = new Mat(size, size, MatType.CV_8UC1);
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                sharp.Set(y, x, (byte)((x / 8 + y / 8) % 2 == 0 ? 60 : 140));
        using var blurred = new Mat();
        Cv2.GaussianBlur(sharp, blurred, new Size(9, 9), 3);
        sharp.GetArray(out byte[] sharpPixels);
        blurred.GetArray(out byte[] blurredPixels);

        var atTarget = ImageQualityAnalyzer.Analyze(sharpPixels, size, size, PixelType.Mono8, 100, null);
        var offTarget = ImageQualityAnalyzer.Analyze(sharpPixels, size, size, PixelType.Mono8, 160, null);
        var soft = ImageQualityAnalyzer.Analyze(blurredPixels, size, size, PixelType.Mono8, 100, null);

        Assert.Equal(100, atTarget.MeanGray, 6);
        Assert.Equal(100, atTarget.ExposureScore, 6);
        Assert.True(offTarget.ExposureScore < atTarget.ExposureScore);
        Assert.True(soft.Sharpness < atTarget.Sharpness && soft.EdgeStrength < atTarget.EdgeStrength);
        Assert.True(soft.OverallScore < atTarget.OverallScore);
        Assert.Equal(0, atTarget.ClipRatio);

        // Filling the first quarter (64·64/4 = 1024 pixels) with 255 makes exactly 1024 of 4096
        // pixels clipped, giving a ratio of 0.25.
        var saturated = (byte[])sharpPixels.Clone();
        Array.Fill(saturated, (byte)255, 0, size * size / 4);
        Assert.Equal(0.25, ImageQualityAnalyzer.Analyze(saturated, size, size, PixelType.Mono8, 100, null).ClipRatio, 6);
    }

    /// <summary>
    /// 运控卡（模拟 SDK）把每条指令写到控制台，在此收集
    /// </summary>
    private static async Task<string> CaptureConsoleAsync(Func<Task> action)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        // Synchronized wraps the StringWriter so that writes from several threads do not corrupt
        // the buffer.
        Console.SetOut(TextWriter.Synchronized(writer));
        try
        {
            await action();
        }
        finally
        {
            // Restored in finally, so a throwing action does not leave later code writing into
            // this buffer.
            Console.SetOut(original);
        }
        return writer.ToString();
    }
}
