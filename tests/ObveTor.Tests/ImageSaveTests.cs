/*
 * Tests capturing and saving images on a TestStation. Snapshots are driven through console
 * commands, and SaveRouter writes OK and NG images with EXIF, label images and result text. The
 * tests also cover the router's buffer budget, what it drops on a tray switch, raw-to-PNG saving,
 * circular cropping, and DiskMonitor cleanup. xUnit makes a new instance, and so a new station,
 * per test, and DisposeAsync disposes it. Writes happen in the background, so tests poll with
 * Waits.Until and count a file only once Readable can decode it. In these tests, Result's class
 * name leads to an OK save ("Circle"), an NG save ("Dot") or no save ("Empty").
 */
using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using ObveTor.Core.Ai.Service;
using ObveTor.Core.Save;
using ObveTor.Tests.Support;
using OpenCvSharp;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Messages.Optics;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Module;
using Raynova.Baselib.Utils.Images;
using Raynova.Baselib.Utils.Optics;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using Xunit;
using Image = SixLabors.ImageSharp.Image;
using Rectangle = SixLabors.ImageSharp.Rectangle;

namespace ObveTor.Tests;

/// <summary>
/// 截图、图像文件与检测图保存
/// </summary>
[Collection("Station")]
public class ImageSaveTests : IAsyncLifetime
{
    private readonly TestStation _station = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _station.DisposeAsync().AsTask();

    [Fact]
    public async Task Snapshot_FromTheStation_WritesFullFrameAndRoiCircle_WithExif_NeverOverwriting()
    {
        // The recipe sets camera 1's exposure to 6000, which appears in EXIF as 0.006 s (6000 µs).
        File.WriteAllText(_station.Config("recipes.json"),
            """[ { "Id": "r", "Status": "Current", "CameraRecipes": { "1": { "ExposureTime": 6000 } } } ]""");
        // Choosing tif makes the snapshots .tif files, which is what the file search below
        // matches.
        _station.Edit("commonsettings.json", json => json["System"]!["ImageFormat"] = "tif");
        var optics = new OpticsSettings(new PathManager(_station.Root));
        optics.Load();
        // roi is the optics ROI converted to pixels; the ROI snapshot must be a roi by roi image.
        var roi = new TelecentricLensCalibrator(optics.Lens.Magnification, optics.Camera.SensorWidth,
            optics.Camera.SensorHeight, optics.Camera.ResolutionWidth, optics.Camera.ResolutionHeight).ToPixelSize(optics.Optics.Roi);
        // The simulated camera sends 2448-wide frames, matching the full-frame width checked
        // below.
        SimCameras.Create(Path.Combine(_station.Root, "cams"), optics.Optics.CameraSns[1], 2448, 200);

        // 像人敲命令那样：browse 之后，等相机送来一帧再截图
        Task? frame = null;
        // The commands make two full-frame snapshots and one ROI snapshot, so exactly three files
        // are expected. The wait is created on the first line, and each snapshot line blocks until
        // a frame has been grabbed.
        var (exitCode, output) = await _station.RunMainAsync("browse 1 TrayBrowse\nsnapshot 1\nsnapshot 1\nsnapshot 1 roi\nquit\n", line =>
        {
            frame ??= TestStation.Next<TrayBrowsePhotoGrabbedMessage>();
            if (line.StartsWith("snapshot"))
                frame.Wait(Waits.Timeout);
        });
        Assert.Equal(0, exitCode);

        string[] files = [];
        // Three files must exist and all must decode, since a file can appear before it is fully
        // written.
        await Waits.Until(() => (files = Directory.GetFiles(Path.Combine(_station.Root, "Images"), "*.tif", SearchOption.AllDirectories))
            .Length == 3 && files.All(Readable), () => output + string.Join("\n", files));
        var images = files.Select(f => Image.Load<SixLabors.ImageSharp.PixelFormats.L8>(f)).ToList();
        Assert.Equal(2, images.Count(i => i.Width == 2448));
        var circle = Assert.Single(images, i => i.Width == roi);
        Assert.Equal(roi, circle.Height);
        // The corners lie outside the inscribed circle and are black, while the centre keeps image
        // data.
        Assert.Equal(0, circle[0, 0].PackedValue);
        Assert.Equal(0, circle[roi - 1, roi - 1].PackedValue);
        Assert.NotEqual(0, circle[roi / 2, roi / 2].PackedValue);
        // The ROI's centre pixel equals full-frame pixel (1224, 1024); 1224 is half of 2448.
        Assert.Equal(images.First(i => i.Width == 2448)[1224, 1024], circle[roi / 2, roi / 2]);
        foreach (var image in images)
        {
            // TIFF 的 EXIF 在根帧上
            var exif = image.Frames.RootFrame.Metadata.ExifProfile;
            Assert.Equal("DA0000001", exif.GetValue(ExifTag.SerialNumber).Value);
            Assert.Equal(0.006, exif.GetValue(ExifTag.ExposureTime).Value.ToDouble(), 6);
            image.Dispose();
        }
    }

    [Fact]
    public async Task SaveRouter_WritesOkAndNgWithLabelAndResult_SkipsEmptyAndWeightZero()
    {
        _station.Edit("commonsettings.json", json => json["System"]!["ImageFormat"] = "tif");
        await _station.StartAsync();
        var (optics, pm, settings) = (_station.Get<OpticsSettings>(), _station.Get<PathManager>(), _station.Get<SaveSettings>());
        var router = _station.Get<SaveRouter>();

        router.Submit(Result("Circle", 1, Noise(32)));
        var ok = pm.GetSavingImagePath(1, "T1", 1, SurfaceType.Front, false);
        // The first OK must be on disk before Ok.Weight changes, so it is saved under the old
        // settings.
        await Waits.Until(() => Readable(ok));

        router.Submit(Result("Dot", 2, Noise(32)));
        router.Submit(Result("Empty", 3, Noise(32)));
        // The weight change takes effect through ApplySettings; the OK image submitted afterwards
        // (index 4) must not be written.
        settings.Ok.Weight = 0;
        router.ApplySettings();
        router.Submit(Result("Circle", 4, Noise(32)));
        // Flushing drains the queued writes, so the assertions below see every file.
        router.FlushForShutdown();

        var ng = pm.GetSavingImagePath(1, "T1", 2, SurfaceType.Front, false);
        var label = pm.GetSavingImagePath(1, "T1", 2, SurfaceType.Front, true);
        Assert.EndsWith("_d.tif", label);
        // The NG result line is class id 0, name, confidence 0.9, and the bounds 4 4 16 16 from
        // Result's Rectangle(4, 4, 16, 16).
        Assert.Equal("0 Dot 0.9 4 4 16 16", File.ReadAllText(Path.ChangeExtension(ng, ".txt")).Trim());
        // OK saves get no result text file.
        Assert.False(File.Exists(Path.ChangeExtension(ok, ".txt")));
        foreach (var path in new[] { ok, ng, label })
        {
            using var img = Image.Load(path);
            var exif = img.Frames.RootFrame.Metadata.ExifProfile;
            Assert.Equal(optics.Optics.CameraSns[1], exif.GetValue(ExifTag.SerialNumber).Value);
            Assert.Equal(0.005, exif.GetValue(ExifTag.ExposureTime).Value.ToDouble(), 6);
        }

        // 标注图是 RGB：框线为红色
        using (var marked = Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(label))
            Assert.Equal(new SixLabors.ImageSharp.PixelFormats.Rgb24(255, 0, 0), marked[4, 10]);
        // Index 3 ("Empty") and index 4 (OK at weight 0) leave no image.
        Assert.False(File.Exists(pm.GetSavingImagePath(1, "T1", 3, SurfaceType.Front, false)));
        Assert.False(File.Exists(pm.GetSavingImagePath(1, "T1", 4, SurfaceType.Front, false)));
    }

    [Fact]
    public async Task SaveRouter_OnTraySwitchDropsBufferedOkAndKeepsNg()
    {
        await _station.StartAsync();
        var (pm, router) = (_station.Get<PathManager>(), _station.Get<SaveRouter>());

        // NG 先出队：写盘线程先忙于一张大 NG 图（编码费时），其后的 OK 都还在缓冲里
        router.Submit(Result("Dot", 98, Noise(1024), 1024));
        for (var i = 0; i < 20; i++)
            router.Submit(Result("Circle", i, Noise(32)));
        router.Submit(Result("Dot", 99, Noise(32)));
        // The tray switch must drop OKs still buffered, while NG 99, submitted before it, is still
        // written.
        router.OnTraySwitch();

        // OK/全图按先后写盘：换盘后的 OK 写出时，没被清掉的早已写完
        router.Submit(Result("Circle", 50, Noise(32)));
        // Because OK images are written in order, once marker 50 is readable every earlier OK that
        // survived has already been written.
        var marker = pm.GetSavingImagePath(1, "T1", 50, SurfaceType.Front, false);
        await Waits.Until(() => Readable(marker));
        router.FlushForShutdown();

        Assert.True(File.Exists(pm.GetSavingImagePath(1, "T1", 99, SurfaceType.Front, true)));
        var written = Enumerable.Range(0, 20)
            .Count(i => File.Exists(pm.GetSavingImagePath(1, "T1", i, SurfaceType.Front, false)));
        // Up to two of the twenty OKs may already have reached the disk before the switch.
        Assert.InRange(written, 0, 2);
    }

    [Fact]
    public async Task SaveRouter_TakesImagesUpToTheBudgetThatApplySettingsGives()
    {
        await _station.StartAsync();
        var (pm, settings) = (_station.Get<PathManager>(), _station.Get<SaveSettings>());
        // The router is fetched while the budget is 1 MB, then ApplySettings raises it to 3 MB.
        settings.BufferMb = 1;
        var router = _station.Get<SaveRouter>();
        settings.BufferMb = 3;
        router.ApplySettings();

        // 写盘线程先忙于一张 1 MB 的 NG 图；其后 20 张 64 KiB 的 OK 图都在新预算之内
        router.Submit(Result("Dot", 99, Noise(1024), 1024));
        for (var i = 0; i < 20; i++)
            router.Submit(Result("Circle", i, Noise(256), 256));

        await Waits.Until(() => Enumerable.Range(0, 20).All(i => Readable(pm.GetSavingImagePath(1, "T1", i, SurfaceType.Front, false))));
        router.FlushForShutdown();
    }

    [Fact]
    public async Task SaveRawToPng_ReadsBackTheSamePixels_AndRefusesAWrongLength()
    {
        // Noise(8) gives 64 bytes; the first 48 fill an 8 × 6 Mono8 image.
        var pixels = Noise(8).Take(8 * 6).ToArray();
        var path = Path.Combine(_station.Root, "raw.png");
        var error = new TaskCompletionSource<Exception>();

        // The async variant reports failures through the callback, here a TaskCompletionSource,
        // instead of throwing.
        ImageHelper.SaveRawToPngAsync(pixels, 8, 6, PixelType.Mono8, path, error.SetResult);
        await Waits.Until(() => Readable(path));
        using (var back = Cv2.ImRead(path, ImreadModes.Unchanged))
        {
            // The file must read back as 8 wide, 6 high, single-channel 8-bit, byte for byte.
            Assert.Equal((8, 6, MatType.CV_8UC1), (back.Width, back.Height, back.Type()));
            back.GetArray(out byte[] read);
            Assert.Equal(pixels, read);
        }

        // RGB8 的像素以原有颜色读回
        var rgb = Path.Combine(_station.Root, "rgb.png");
        ImageHelper.SaveRawToPng([10, 20, 30], 1, 1, PixelType.Rgb8Packed, rgb);
        using (var back = Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(rgb))
            Assert.Equal(new SixLabors.ImageSharp.PixelFormats.Rgb24(10, 20, 30), back[0, 0]);

        // 47 bytes cannot fill 8 × 6 = 48 Mono8 pixels; the message must give both counts.
        var ex = Assert.Throws<InvalidDataException>(() =>
            ImageHelper.SaveRawToPng(new byte[47], 8, 6, PixelType.Mono8, Path.Combine(_station.Root, "bad.png")));
        Assert.Contains("47", ex.Message);
        Assert.Contains("48", ex.Message);
        // The same bad length through the async call arrives as an InvalidDataException on the
        // callback, and no file is left behind.
        ImageHelper.SaveRawToPngAsync(new byte[47], 8, 6, PixelType.Mono8, Path.Combine(_station.Root, "bad.png"), error.SetResult);
        Assert.IsType<InvalidDataException>(await error.Task.WaitAsync(Waits.Timeout));
        Assert.False(File.Exists(Path.Combine(_station.Root, "bad.png")));
        // 目录不存在时写不出文件：报错，不当作已写好
        Assert.Throws<IOException>(() =>
            ImageHelper.SaveRawToPng(pixels, 8, 6, PixelType.Mono8, Path.Combine(_station.Root, "missing", "raw.png")));
    }

    [Fact]
    public void CropCircle_KeepsTheInscribedCircle_BlackOutsideItAndOutsideTheFrame()
    {
        // RGB 9×7：R = 列, G = 行, B = 200
        const int w = 9, h = 7;
        var rgb = new byte[w * h * 3];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                (rgb[(y * w + x) * 3], rgb[(y * w + x) * 3 + 1], rgb[(y * w + x) * 3 + 2]) = ((byte)(x + 1), (byte)(y + 1), 200);

        // 以 (1,1) 为中心的 6×6：左上角在 (-2,-2)
        var cut = ImageCutUtils.CropCircle(rgb, PixelType.Rgb8Packed, w, h, new(1, 1), 6);
        // At reads the three bytes of crop pixel (x, y) from the 6-wide, row-major output. A crop
        // pixel maps to the source pixel 2 less in each axis.
        byte[] At(int x, int y) => cut.Skip((y * 6 + x) * 3).Take(3).ToArray();

        // The output is always 6 × 6 × 3, even where the crop reaches past the source frame.
        Assert.Equal(6 * 6 * 3, cut.Length);
        Assert.Equal(new byte[] { 2, 2, 200 }, At(3, 3));   // 原图 (1,1)
        Assert.Equal(new byte[] { 4, 2, 200 }, At(5, 3));   // 原图 (3,1)，圆内
        Assert.Equal(new byte[3], At(5, 5));                // 原图 (3,3)，圆外
        Assert.Equal(new byte[3], At(3, 0));                // 原图之外
        Assert.Equal(new byte[3], At(0, 3));
    }

    /// <summary>
    /// Builds a Mono8 result with one detection at (4, 4, 16, 16) and confidence 0.9. The size
    /// argument must match the image's side length.
    /// </summary>
    private static InspectionResultMessage Result(string name, int index, byte[] image, int size = 32) =>
        new(new YoloResult<Detection>([new Detection { Name = new YoloName(0, name), Confidence = 0.9f, Bounds = new Rectangle(4, 4, 16, 16) }]))
        {
            WorkstationId = 1, TrayId = "T1", WorkpieceIndex = index, SurfaceType = SurfaceType.Front,
            Image = image, Width = size, Height = size, PixelType = PixelType.Mono8
        };

    /// <summary>
    /// The seed is the size, so equal sizes give equal bytes; the result holds size² bytes.
    /// </summary>
    private static byte[] Noise(int size)
    {
        var bytes = new byte[size * size];
        new Random(size).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// True only when the whole file decodes, so a half-written file counts as not there yet.
    /// </summary>
    private static bool Readable(string path)
    {
        try
        {
            using var _ = Image.Load(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// 磁盘清理（首轮巡检在启动 30 s 后）
/// </summary>
public class DiskMonitorTests
{
    [Fact]
    public async Task DiskMonitor_DeletesExpiredOkAndDays_KeepsNgResults_ClearsOkWhenSpaceIsLow()
    {
        // A unique temporary root, so runs do not see each other's files.
        var pm = new PathManager(Path.Combine(Path.GetTempPath(), "obvetor-disk-" + Guid.NewGuid().ToString("N")));
        var probe = pm.GetSavingImagePath(1, "T1", 0, SurfaceType.Front, false);
        // The saving path is day/T1/1/Front/file, so four GetDirectoryName calls reach the day
        // folder, named yyyyMMdd.
        var today = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(probe))));
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(today));
        var root = Path.GetDirectoryName(today)!;

        // 同一程序根下的另一图像根，供剩余空间低于门限的巡检
        var lowPm = new PathManager(pm.RootFolder);
        lowPm.SetImageConfig("LowImages", "png");
        var lowRoot = Path.Combine(lowPm.ImageRoot, "SavingImage");

        // 文件的修改时间在目录那天
        string At(string day, string file) => Path.Combine(day, "T1", "1", "Front", file);
        string Day(string saving, int daysAgo, params string[] files)
        {
            var day = Path.Combine(saving, DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMdd"));
            Directory.CreateDirectory(Path.Combine(day, "T1", "1", "Front"));
            foreach (var file in files)
            {
                File.WriteAllBytes(At(day, file), new byte[10]);
                File.SetLastWriteTime(At(day, file), DateTime.Now.AddDays(-daysAgo));
            }
            return day;
        }

        // The 10-day-old OK-only day must vanish entirely. In the 11-day-old day, only OK 1.png
        // goes and the NG set 0_d, 0.png and 0.txt stays. The 3-day-old day stays as is.
        var expired = Day(root, 10, "0.png");
        var withNg = Day(root, 11, "0_d.png", "0.png", "0.txt", "1.png");
        var recent = Day(root, 3, "0.png");
        var settings = new SaveSettings { Cleanup = { Enabled = true, IntervalMin = 10, MinFreeGb = 0 } };
        // 门限大于任何磁盘：临时清理也清保留期内的 OK，NG 结果与当天不动
        var low = Day(lowRoot, 3, "0.png", "1_d.png", "1.png", "1.txt");
        var lowToday = Day(lowRoot, 0, "0.png");
        // 1L << 40 GB exceeds any disk, which forces low-space cleanup. It must delete the
        // 3-day-old OK 0.png but keep NG set 1 and today's file.
        var lowSettings = new SaveSettings { Cleanup = { Enabled = true, IntervalMin = 10, MinFreeGb = 1L << 40 } };

        using var monitor = new DiskMonitor(pm, settings);
        using var lowMonitor = new DiskMonitor(lowPm, lowSettings);
        monitor.Start();
        lowMonitor.Start();
        // The 45 s timeout leaves room for the first sweep, which comes 30 s after start.
        await Waits.Until(() => !Directory.Exists(expired) && !File.Exists(At(withNg, "1.png")) && !File.Exists(At(low, "0.png")),
            timeout: TimeSpan.FromSeconds(45));
        // NG 结果（标注图、原图与结果文件）按 NG 保留期保留
        Assert.All(new[] { At(withNg, "0_d.png"), At(withNg, "0.png"), At(withNg, "0.txt"), At(recent, "0.png"),
            At(low, "1_d.png"), At(low, "1.png"), At(low, "1.txt"), At(lowToday, "0.png") }, f => Assert.True(File.Exists(f), f));
        // Removes the temporary root, including both image roots under it.
        Directory.Delete(pm.RootFolder, true);
    }
}
