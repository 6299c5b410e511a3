/*
 * Takes camera SDK frames, copies each into a managed array and releases the SDK buffer before
 * doing anything else. For inspection frames, it checks the mean gray level of an ROI. A dark
 * frame is dropped and a soft-trigger retake is requested, up to three times in a row. A
 * frame-number offset keeps the retakes hidden from consumers. Frames go into a bounded channel
 * with the tray ID current at that moment. One worker loop drains the channel and publishes a
 * typed message for each frame's capture purpose. SetTrayId resets the per-tray counters. Dispose
 * completes the channel and waits for the worker.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using ObveTor.Core.Extensions.Optics;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Messaging.Messages.Optics;
using Raynova.Baselib.Model.Camera;
using ReactiveUI;

namespace ObveTor.Core.Cameras.Callback;

/// <summary>
/// 相机图像处理器
/// </summary>
public class ImageProcessing : IDisposable
{
    private readonly int _cameraId;
    /// <summary>
    /// Each queued item carries its own tray ID. A later SetTrayId call therefore does not relabel
    /// frames that are already waiting.
    /// </summary>
    private readonly Channel<(byte[] image, FrameMetadata metadata, string trayId)> _channel;
    private readonly Task _workerTask;
    private readonly CancellationTokenSource _cts = new();

    private bool _disposed;
    /// <summary>
    /// Host timestamp of the last frame that was actually dispatched. Zero means no frame yet,
    /// which gives TakePhotoTime of zero.
    /// </summary>
    private long _lastFrameStamp;
    private volatile string _trayId;

    // ===== 黑帧自动重拍（相机内部方案） =====
    // 逻辑帧号偏移量：重拍时物理帧号 +N，但通知业务层的逻辑帧号保持 N+1
    private int _frameNumOffset;
    // 连续黑帧重拍次数
    private int _blackRetakeCount;
    // 最大重拍次数
    private const int MaxBlackRetakes = 3;

    /// <param name="cameraId">相机ID</param>
    /// <param name="queueCapacity">图像队列容量</param>
    public ImageProcessing(int cameraId, int queueCapacity = 32)
    {
        // Throws for a capacity of zero or less.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(queueCapacity);

        _cameraId = cameraId;

        // SingleReader matches the one WorkerLoop. SingleWriter states that callbacks must not
        // write concurrently. In Wait mode, WriteAsync waits for space and TryWrite returns false
        // when the channel is full.
        _channel = Channel.CreateBounded<(byte[] image, FrameMetadata metadata, string trayId)>(
            new BoundedChannelOptions(queueCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait, // 队列满时等待
                AllowSynchronousContinuations = false
            });

        // The worker starts at construction. It runs until the channel is completed and drained,
        // or until the token is cancelled.
        _workerTask = Task.Run(() => WorkerLoop(_cts.Token));
    }

    public void SetTrayId(string trayId)
    {
        // Each frame is queued with the tray ID current when it arrives, so frames still queued
        // keep their tray. The callback thread reads _trayId, which is why the field is volatile.
        // A null value reaches messages as an empty string.
        _trayId = trayId;
        // 新 Tray 开始检测，重置帧统计和黑帧计数
        _lastFrameStamp = 0;
        // With the offset back at zero, the new tray's first physical frame number is passed on
        // unchanged as its logical number.
        _frameNumOffset = 0;
        _blackRetakeCount = 0;
    }

    /// <summary>
    /// SDK 回调入口。
    /// 协议要求：必须在此异步方法返回前完成 SDK buffer 释放。
    /// </summary>
    public async Task OnImageCallBack(object sender, IFrameGrabbedEventArgs e)
    {
        Logger.Debug($"相机 {_cameraId} 进入OnImageCallBack");
        var cameraFrame = e.CameraFrame;

        // Frames that arrive after Dispose, or with zero length, are not processed, but their SDK
        // buffer is still released.
        if (_disposed || cameraFrame.FrameLen == 0)
        {
            Logger.Warning($"相机 {_cameraId} 无效帧数据，FrameNum={cameraFrame.FrameNum}");
            await FreeSdkBufferAsync(sender, cameraFrame);
            return;
        }

        // Set only by a successful release. If the release fails, the finally block tries it once
        // more.
        var sdkBufferReleased = false;

        try
        {
            var metadata = e.ToMetadata();

            // A frame longer than int.MaxValue throws OverflowException. The general catch handles
            // it, and finally still releases the buffer.
            var imageLength = checked((int)cameraFrame.FrameLen);
            var image = new byte[imageLength];

            // The copy must finish before the release below, because PixelDataPtr points into
            // SDK-owned memory.
            Marshal.Copy(
                cameraFrame.Image.PixelDataPtr,
                image,
                0,
                imageLength);

            sdkBufferReleased = await FreeSdkBufferAsync(sender, cameraFrame);
            if (!sdkBufferReleased)
            {
                Logger.Error($"相机 {_cameraId} SDK Buffer释放失败，FrameNum={metadata.FrameNum}");
                return;
            }

            // ===== 黑帧检测与自动重拍（相机内部方案） =====
            // 仅对检品相机生效，防止业务层看到黑帧
            if (metadata.CapturePurpose == CapturePurpose.Inspection)
            {
                // 逻辑帧号 = SDK物理帧号 - 历史偏移量
                var logicalFrameNum = metadata.FrameNum - _frameNumOffset;
                // Width is used as the row stride, so the check treats the buffer as 8-bit
                // single-channel data.
                var stride       = metadata.Width;

                const int roiX = 300;
                const int roiY = 300;
                const int roiW = 600;
                const int roiH = 600;

                // For a 1280-wide image, roiW stays 600 because 1280 − 300 = 980. The mean
                // therefore covers columns 300–899 and rows 300–899.
                var roiMean = CalcRoiGrayMean(image, stride, roiX, roiY, roiW, roiH);

                // 若需调整ROI参数，可自行修改consts参数
                const double normalBlackThreshold = 1.5;

                // The mean is on a 0–255 scale, so only an almost completely dark ROI counts as
                // black.
                if (roiMean < normalBlackThreshold)
                {
                    if (_blackRetakeCount < MaxBlackRetakes)
                    {
                        // 黑帧：丢弃该物理帧，触发相机再拍一帧
                        _blackRetakeCount++;
                        // Example: physical frame 5 is black, so the offset becomes 1. The retake
                        // then arrives as physical 6 and is reported as logical 6 − 1 = 5.
                        _frameNumOffset++;
                        Logger.Warning($"相机 {_cameraId} 灰度校验拦截黑帧，丢弃并请求重拍，" +
                                       $"FrameNum={logicalFrameNum}, ROI均值={roiMean:F2}, " +
                                       $"第{_blackRetakeCount}/{MaxBlackRetakes}次");

                        MessageBus.Current.SendMessage(new CameraOperationMessage(_cameraId,
                            CameraOperation.SoftTrigger, CapturePurpose.Inspection, 8000));
                        // The black frame is never queued. Its logical number is filled by the
                        // retaken frame.
                        return;
                    }

                    // 超过最大重拍次数，大概率硬件/触发故障，放弃重拍
                    Logger.Error($"相机 {_cameraId} 连续{MaxBlackRetakes}次黑帧，疑似光源/触发线路故障，" +
                                 $"放弃重拍按原图送检，FrameNum={logicalFrameNum}, ROI均值={roiMean:F2}");
                    // Retakes happen while the count is 0, 1 and 2. A fourth black frame in a row
                    // is queued as is, and the count resets. The offset keeps its accumulated
                    // value until SetTrayId.
                    _blackRetakeCount = 0;
                }
                else
                {
                    // 正常亮帧：重置连续黑帧计数
                    _blackRetakeCount = 0;
                }

                // 灰度均值模块后 (正常图/黑帧重拍失败原图)
                // 将FrameNum修正为逻辑帧号（减去AOI相机可能有的物理帧号偏移量）
                metadata.FrameNum = logicalFrameNum;

                // 必达入队，禁止丢弃检品帧
                await _channel.Writer.WriteAsync((image, metadata, _trayId));

                // Announces the next logical frame number. It is sent only after the current frame
                // is in the queue.
                var takePhotoMessage = new InspectionTakePhotoStartMessage(_cameraId, logicalFrameNum + 1);
                MessageBus.Current.SendMessage(takePhotoMessage);
                Logger.Debug($"相机 {_cameraId} 发送拍照准备就绪消息完毕，待拍照帧号为 {takePhotoMessage.FrameNum}");
                return;
            }

            // 尾帧等低价值帧允许丢弃，不阻塞回调线程
            if (!_channel.Writer.TryWrite((image, metadata, _trayId)))
            {
                // The SDK buffer is already released here, so a frame dropped from a full queue is
                // simply lost.
                Logger.Warning($"相机 {_cameraId} 非 Inspection 图像队列已满，丢弃 FrameNum={metadata.FrameNum}");
                return;
            }

            Logger.Debug($"相机 {_cameraId} 图像入队成功，" +
                         $"Purpose={metadata.CapturePurpose}，" +
                         $"FrameNum={metadata.FrameNum}，" +
                         $"Queue={_channel.Reader.Count}");
        }
        catch (OperationCanceledException)
        {
            Logger.Debug($"相机 {_cameraId} 回调取消");
        }
        catch (Exception ex)
        {
            // This also catches writes after Dispose has completed the channel, because the writer
            // then throws ChannelClosedException.
            Logger.Error(ex, $"相机 {_cameraId} 回调异常，FrameNum={cameraFrame.FrameNum}");
        }
        finally
        {
            // Covers a failed first release and any exception thrown before the release was
            // reached.
            if (!sdkBufferReleased)
            {
                await FreeSdkBufferAsync(sender, cameraFrame);
            }
        }
    }

    /// <summary>
    /// 计算ROI区域灰度均值（8bit单通道，stride=实际字节宽度）
    /// </summary>
    private unsafe double CalcRoiGrayMean(byte[] imgBuf, int stride, int roiX, int roiY, int roiW, int roiH)
    {
        if (stride <= 0)
            return 0;

        // ROI 裁剪到图像范围内，避免越界读取
        var rows = imgBuf.Length / stride;
        // Example: a 1024×800 image gives roiW = min(600, 724) = 600 and roiH = min(600, 500) =
        // 500, so 300,000 pixels are averaged.
        roiW = Math.Min(roiW, stride - roiX);
        roiH = Math.Min(roiH, rows - roiY);

        // Returning 0 here is below the black threshold. An image narrower or shorter than the ROI
        // origin is therefore treated as a black frame.
        if (roiX < 0 || roiY < 0 || roiW <= 0 || roiH <= 0)
            return 0;

        // The largest possible sum, 255 × 360,000, fits in ulong with plenty of room.
        ulong sum = 0;
        var pixelCount = roiW * roiH;
        if (pixelCount <= 0)
            return 0;

        fixed (byte* ptr = imgBuf)
        {
            // Moves to the first ROI pixel. Each row then advances by the full stride, not by
            // roiW.
            byte* rowPtr = ptr + roiY * stride + roiX;
            for (var row = 0; row < roiH; row++)
            {
                for (var col = 0; col < roiW; col++)
                    sum += rowPtr[col];
                rowPtr += stride;
            }
        }

        return (double)sum / pixelCount;
    }

    /// <summary>
    /// 清空待处理队列，用于流程切换时丢弃旧流程残留的历史帧。
    /// </summary>
    public void ClearQueue()
    {
        var count = 0;

        // Frames removed here are never published. Their tray IDs and frame numbers are discarded
        // with them.
        while (_channel.Reader.TryRead(out _))
        {
            count++;
        }

        if (count > 0)
        {
            Logger.Information($"相机 {_cameraId} 队列已清空，丢弃 {count} 帧");
        }

        else
        {
            Logger.Debug($"相机 {_cameraId} 队列为空，无需清理");
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            // Completing the writer lets the worker publish the frames still queued and then leave
            // ReadAllAsync normally.
            _channel.Writer.Complete();

            if (!_workerTask.Wait(TimeSpan.FromSeconds(5)))
            {
                Logger.Warning($"相机 {_cameraId} Worker退出超时");
            }
        }
        catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
        {
            // 正常取消
        }
        catch (AggregateException)
        {
            Logger.Error($"相机 {_cameraId} Worker task faulted during disposal.");
        }
        finally
        {
            // Cancellation comes only after the wait, so a worker that timed out is stopped here.
            // ClearQueue then drops whatever it did not read.
            _cts.Cancel();
            _cts.Dispose();
            ClearQueue();
        }
    }

    private async Task WorkerLoop(CancellationToken token)
    {
        try
        {
            // The loop ends when the channel is completed and empty, or when the token is
            // cancelled.
            await foreach (var item in _channel.Reader.ReadAllAsync(token))
            {
                ProcessFrame(item.image, item.metadata, item.trayId);
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Debug($"相机 {_cameraId} WorkerLoop 收到取消请求");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"相机 {_cameraId} WorkerLoop 异常退出");
        }
        finally
        {
            Logger.Information($"相机 {_cameraId} WorkerLoop 已退出");
        }
    }

    private void ProcessFrame(byte[] image, FrameMetadata metadata, string trayId)
    {
        try
        {
            // The factory picks the concrete message type from the capture purpose. The switch
            // below dispatches on that type.
            var message = PhotoCapturedMessageFactory.Create(
                metadata.CapturePurpose,
                _cameraId,
                image);

            message.FromMetadata(metadata);

            // The timestamps are treated as microseconds. Example: a previous stamp of 1,000,000
            // and a current one of 1,033,000 give an interval of 33 ms.
            var currentStamp = metadata.HostTimeStamp;

            // 帧间隔
            message.TakePhotoTime = _lastFrameStamp is > 0
                ? TimeSpan.FromMicroseconds(currentStamp - _lastFrameStamp)
                : TimeSpan.Zero;

            if (message is InspectionTakePhotoGrabbedMessage grabbed)
            {
                // A tray ID that was null when the frame was queued becomes an empty string here.
                grabbed.TrayId = trayId ?? string.Empty;
                Logger.Debug($"相机 {_cameraId} 发送 Inspection 图像消息，" +
                             $"FrameNum={metadata.FrameNum}，" +
                             $"TrayId={grabbed.TrayId}");
            }

            else
            {
                Logger.Debug($"相机 {_cameraId} 发送图像消息，" +
                             $"Purpose={metadata.CapturePurpose}，" +
                             $"FrameNum={metadata.FrameNum}");
            }

            // 派发消息
            switch (message)
            {
                case TemplateExtractPhotoGrabbedMessage templateCaptured:
                    MessageBus.Current.SendMessage(templateCaptured);
                    break;

                case OpticalDetectPhotoGrabbedMessage opticalCaptured:
                    MessageBus.Current.SendMessage(opticalCaptured);
                    break;

                case TrayBrowsePhotoGrabbedMessage trayBrowseCaptured:
                    MessageBus.Current.SendMessage(trayBrowseCaptured);
                    break; // TrayBrowse

                case InspectionTakePhotoGrabbedMessage inspectionCaptured:
                    MessageBus.Current.SendMessage(inspectionCaptured);
                    break;

                // Returning here skips the _lastFrameStamp update, so an unsupported frame does
                // not shift the next interval.
                default:
                    Logger.Error($"相机 {_cameraId} 不支持的消息类型: {message.GetType().Name}");
                    return;
            }

            // Updated only after a successful dispatch. An exception thrown earlier leaves the
            // previous stamp in place.
            _lastFrameStamp = currentStamp;

            Logger.Debug($"相机 {_cameraId} 图像消息发送完毕，" +
                         $"FrameNum={metadata.FrameNum}，" +
                         $"Width={metadata.Width}，" +
                         $"Height={metadata.Height}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"相机 {_cameraId} 图像出队处理异常，FrameNum={metadata.FrameNum}");
        }
    }

    private async Task<bool> FreeSdkBufferAsync(object? sender, ICameraFrame cameraFrame)
    {
        // A sender that is not an IImageGrabber has no buffer to free here, so it counts as
        // released.
        if (sender is not IImageGrabber grabber)
            return true;

        try
        {
            await grabber.FreeImageBufferAsync(cameraFrame);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"相机 {_cameraId} 释放SDK图像缓存失败，FrameNum={cameraFrame.FrameNum}");
            // A false result makes OnImageCallBack stop without queuing the frame, and its finally
            // block then retries the release.
            return false;
        }
    }
}
