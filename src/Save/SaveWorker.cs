/*
 * Drains the save buffer on one dedicated background thread and writes each item to disk with EXIF
 * camera metadata. The thread starts in the constructor and loops until Dispose sets the stop
 * flag. Take waits for an item, then SaveOne writes the raw image and, for NG items that have a
 * result, an annotated copy and the result data. Encoding goes through LoadImage, ApplyExif and
 * EncodeByExtension, with a byte-level fallback for other pixel formats. Configuration is read
 * through the delegate on every use.
 */
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Enums;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Ai;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Model.Save;
using Raynova.Baselib.Module;
using Raynova.Baselib.Utils.Images;
using Raynova.Baselib.Utils.Inspection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Diagnostics;
using System.Threading;

namespace ObveTor.Core.Save;

/// <summary>
/// 真写盘消费者：单线程消费 <see cref="ImageSaveBuffer"/>，
/// 按 <see cref="PathManager"/> 规范落盘，连续失败计数保护。
///
/// 优先级：线程为 BelowNormal（保存优先级低于渲染/采集/检测）。
/// 磁盘IO在此线程完成，绝不在事件订阅方/UI线程。
/// </summary>
public sealed class SaveWorker : IDisposable
{
    private readonly ImageSaveBuffer _buffer;
    /// <summary>
    /// The delegate is invoked on each read instead of being cached, so wait time, JPEG quality and
    /// stats interval follow hot-updated settings.
    /// </summary>
    private readonly Func<SaveBufferConfig> _cfgFunc;
    private readonly PathManager _pathManager;
    private readonly Thread _thread;
    private volatile bool _stop;
    private int _consecutiveFailures;
    private readonly Stopwatch _statsWatch = Stopwatch.StartNew();

    public SaveWorker(ImageSaveBuffer buffer, Func<SaveBufferConfig> cfgFunc, PathManager pathManager)
    {
        _buffer = buffer;
        _cfgFunc = cfgFunc;
        _pathManager = pathManager;
        // As a background thread it does not keep the process alive if Dispose is never called.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "ImageSaveWorker"
        };
        _thread.Start();
    }

    private void Run()
    {
        // The stop flag is checked only at the top of the loop, so a pending Take wait or an item
        // being saved finishes before the thread exits.
        while (!_stop)
        {
            SaveItem? item;
            try
            {
                item = _buffer.Take(_cfgFunc().TakeWaitMs);
            }
            catch (Exception ex)
            {
                Logger.Error("[SaveWorker] Take异常: " + ex.Message);
                continue;
            }

            // A null item means the wait timed out with nothing to save; stats can still be logged
            // while idle.
            if (item == null)
            {
                MaybeLogStats();
                continue;
            }

            try
            {
                SaveOne(item);
                Interlocked.Increment(ref _buffer.Stats.Saved[item.Category.Index]);
                _consecutiveFailures = 0;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _consecutiveFailures);
                Logger.Error($"[SaveWorker] 保存失败({item.Category} tray={item.TrayId} idx={item.WorkpieceIndex} {item.SurfaceType.Value}): {ex.Message} 连续失败={_consecutiveFailures}");
                // Ten failures in a row pause the thread for 5 seconds and restart the count, so a
                // bad disk is not retried in a tight loop. Any success in between resets the count
                // to zero.
                if (_consecutiveFailures >= 10)
                {
                    Logger.Error("[SaveWorker] 连续10次失败，暂停5s（疑似坏盘/路径不可用）");
                    Thread.Sleep(5000);
                    _consecutiveFailures = 0;
                }
            }
            MaybeLogStats();
        }
    }

    private void SaveOne(SaveItem item)
    {
        var sw = Stopwatch.StartNew();
        // The unlabelled path holds the raw image, and for NG items the result file is also saved
        // against this same path.
        string path = _pathManager.GetSavingImagePath(item.WorkstationId, item.TrayId, item.WorkpieceIndex, item.SurfaceType, needLabel: false);
        WriteImageBytes(path, item.Image, item.PixelType, item.Width, item.Height, item.Category, item.MetaData);

        if (item.Category == SaveCategory.Ng && item.Result != null)
        {
            string labelledPath = _pathManager.GetSavingImagePath(item.WorkstationId, item.TrayId, item.WorkpieceIndex, item.SurfaceType, needLabel: true);
            // 标注图从原始 byte[] 构建
            using Image<Rgb24> annotated = YoloMarkingUtils.MarkDetections(item.Image, item.PixelType, item.Width, item.Height, item.Result);
            WriteImageFile(labelledPath, annotated, item.Category, item.MetaData);
            // YOLO 结果按原图路径保存
            item.Result.Save(path);
        }

        // The timing covers the raw write and, for NG items, also the annotated image and the
        // result file.
        if (sw.ElapsedMilliseconds > 500)
            Logger.Warning($"[SaveWorker] 单件保存耗时 {sw.ElapsedMilliseconds}ms ({item.Category} {item.TrayId}/{item.WorkpieceIndex})");
    }

    /// <summary>
    /// 按存储路径扩展名决定编码器；无法直接加载的像素格式回退到既有字节保存。
    /// </summary>
    private void WriteImageBytes(string path, byte[] image, PixelType pixelType, int width, int height,
        SaveCategory category, CameraMetaData? metaData)
    {
        using Image? img = LoadImage(image, pixelType, width, height);
        // Only the Mono8, RGB8 packed and BGRA8 packed codes load into an ImageSharp image. Any
        // other code passes the bytes to ImageFileUtils, which bypasses ApplyExif and the
        // extension switch here.
        if (img == null)
        {
            // 非标准像素格式（如 Bayer/Float 等）：复用既有字节保存（保持 float/bayer 保存能力）
            ImageFileUtils.SaveToFile(image, pixelType, width, height, path, metaData);
            return;
        }
        ApplyExif(img, metaData);
        EncodeByExtension(path, img, _cfgFunc()[category].JpegQuality);
    }

    private void WriteImageFile(string path, Image img, SaveCategory category, CameraMetaData? metaData)
    {
        ApplyExif(img, metaData);
        EncodeByExtension(path, img, _cfgFunc()[category].JpegQuality);
    }

    private static Image? LoadImage(byte[] image, PixelType pixelType, int width, int height)
    {
        return pixelType.Code switch
        {
            "PixelType_Gvsp_Mono8" => Image.LoadPixelData<L8>(image, width, height),
            "PixelType_Gvsp_RGB8_Packed" => Image.LoadPixelData<Rgb24>(image, width, height),
            "PixelType_Gvsp_BGRA8_Packed" => Image.LoadPixelData<Bgra32>(image, width, height),
            _ => null
        };
    }

    /// <summary>
    /// 编码按存储路径扩展名派发：.jpg/.jpeg/.png/.bmp/.tiff/.tif；
    /// 其余未知扩展名→抛出（由消费者记为保存失败，不终止线程）。
    /// </summary>
    private static void EncodeByExtension(string path, Image img, int jpegQuality)
    {
        // Lowercasing lets .JPG or .Tif match the cases below. The directory is created before the
        // switch, so an unsupported extension still leaves the directory in place.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // 保存路径只拼不建，写盘前建目录
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        switch (ext)
        {
            case ".jpg":
            case ".jpeg":
                img.Save(path, new JpegEncoder { Quality = jpegQuality });
                return;
            case ".png":
                img.Save(path, new PngEncoder { CompressionLevel = PngCompressionLevel.BestSpeed });
                return;
            case ".bmp":
                img.SaveAsBmp(path);
                return;
            case ".tiff":
            case ".tif":
                // TIFF 编码器写入的是根帧的 EXIF
                img.Frames.RootFrame.Metadata.ExifProfile = img.Metadata.ExifProfile;
                img.SaveAsTiff(path);
                return;
            default:
                // Run catches this exception and counts it as a consecutive failure.
                throw new NotSupportedException($"不支持的图像扩展名: {ext}（检查 ImageFormat 配置）");
        }
    }

    /// <summary>写入相机/镜头相关的 EXIF 标签。</summary>
    private static void ApplyExif(Image img, CameraMetaData? metaData)
    {
        // Without metadata the image keeps whatever EXIF it already had; an existing profile is
        // extended, not replaced.
        if (metaData == null) return;
        ExifProfile exif = img.Metadata.ExifProfile ?? new ExifProfile();
        if (metaData.ExposureTime > 0)
            exif.SetValue(ExifTag.ExposureTime, new Rational((uint)metaData.ExposureTime, 1_000_000));
        if (metaData.FocalLength > 0)
            exif.SetValue(ExifTag.FocalLength, new Rational((uint)(metaData.FocalLength * 10), 10));
        if (metaData.Aperture > 0)
            exif.SetValue(ExifTag.FNumber, new Rational((uint)(metaData.Aperture * 10), 10));
        if (!string.IsNullOrEmpty(metaData.CameraBrand))
            exif.SetValue(ExifTag.Make, metaData.CameraBrand);
        if (!string.IsNullOrEmpty(metaData.CameraModel))
            exif.SetValue(ExifTag.Model, metaData.CameraModel);
        if (!string.IsNullOrEmpty(metaData.LensBrand))
            exif.SetValue(ExifTag.LensMake, metaData.LensBrand);
        if (!string.IsNullOrEmpty(metaData.LensModel))
            exif.SetValue(ExifTag.LensModel, metaData.LensModel);
        if (!string.IsNullOrEmpty(metaData.CameraSn))
            exif.SetValue(ExifTag.SerialNumber, metaData.CameraSn);
        if (metaData.Iso > 0)
            exif.SetValue(ExifTag.ISOSpeedRatings, new ushort[] { (ushort)metaData.Iso });
        // Flash 固定写 1
        exif.SetValue(ExifTag.Flash, (ushort)1);
        // These tags are written whenever metadata exists, even when ObjectDistance is zero.
        // DateTime holds the local save time in EXIF's colon-separated format.
        exif.SetValue(ExifTag.UserComment, $"SubjectDistance={metaData.ObjectDistance}mm");
        exif.SetValue(ExifTag.DateTime, DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss"));
        img.Metadata.ExifProfile = exif;
    }

    private void MaybeLogStats()
    {
        // This is called after every item and every empty wait, but the restart below limits
        // output to one log line per configured interval.
        if (_statsWatch.Elapsed.TotalSeconds < _cfgFunc().StatsLogIntervalSec) return;
        _statsWatch.Restart();
        Logger.Debug("[SaveBuffer] " + _buffer.Stats.Snapshot(_buffer.CurrentBytes));
    }

    /// <summary>退出刷NG专用：最多等队列排空NG（≤timeoutMs）。返回是否在超时内排空。</summary>
    public bool FlushNgAndWait(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        // This method polls every 100 ms and writes nothing itself, while the worker thread drains
        // the NG items. A 10000 ms timeout allows about 100 checks.
        while (_buffer.HasNg && sw.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(100);
        return !_buffer.HasNg;
    }

    public void Dispose()
    {
        _stop = true;
        // The Join result is ignored, so Dispose returns after 11 seconds even if the thread is
        // still saving.
        _thread.Join(11000); // 最多等待写盘线程退出 11s
    }
}
