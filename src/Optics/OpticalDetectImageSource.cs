/*
 * Supplies images for optical detection by listening on the ReactiveUI message bus for the
 * camera's OpticalDetect photo messages, and logs image quality metrics. CaptureWholeAsync
 * subscribes only for the length of one call, so only a frame published after the call starts can
 * complete it.
 */
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Messages.Optics;
using Raynova.Baselib.Model.Optics;
using ReactiveUI;

namespace ObveTor.Core.Optics;

/// <summary>
/// 光学检测图像来源：取相机以 OpticalDetect 用途浏览时发出的图像消息
/// </summary>
public class OpticalDetectImageSource : IImageSource
{
    /// <summary>
    /// 等待一帧的最长时间
    /// </summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 等待调用之后到达的下一帧完整 Mono8 图像，超时返回 null
    /// </summary>
    public async Task<(byte[] pixels, int width, int height)?> CaptureWholeAsync()
    {
        // 续体异步执行，不占用相机的图像派发线程
        var frame = new TaskCompletionSource<(byte[] pixels, int width, int height)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is disposed when the method returns, whether a frame arrived or the
        // timeout fired, so later messages no longer reach this TaskCompletionSource.
        using var subscription = MessageBus.Current.Listen<OpticalDetectPhotoGrabbedMessage>().Subscribe(message =>
        {
            // Only Mono8 frames whose byte count equals width×height are accepted, e.g. 2448×2048
            // needs 5,013,504 bytes; other frames are ignored and waiting goes on. TrySetResult
            // keeps the first accepted frame and ignores any later ones.
            if (message.PixelType == PixelType.Mono8 && message.Image?.Length == message.Width * message.Height)
                frame.TrySetResult((message.Image, message.Width, message.Height));
        });

        // WhenAny returns whichever task finishes first; anything other than the frame task means
        // the 3 s delay ran out first.
        if (await Task.WhenAny(frame.Task, Task.Delay(CaptureTimeout)) != frame.Task)
        {
            Logger.Warning($"{CaptureTimeout.TotalMilliseconds}ms 内未收到光学检测图像");
            return null;
        }

        // The task has already completed at this point, so the await only unwraps the frame.
        return await frame.Task;
    }

    /// <summary>
    /// 记录一帧的质量指标
    /// </summary>
    public Task FreshImageMetricsAsync(ImageMetrics metrics)
    {
        // Only writes a debug log line; the returned task is already complete.
        Logger.Debug($"曝光={metrics.ExposureTime}μs, 物距={metrics.ObjectDistance}, MeanGray={metrics.MeanGray:F1}, " +
                     $"TargetMean={metrics.TargetMean:F1}, ClipRatio={metrics.ClipRatio:P1}, Sharpness={metrics.Sharpness:F1}, " +
                     $"Contrast={metrics.Contrast:F1}, Snr={metrics.Snr:F2}, EdgeStrength={metrics.EdgeStrength:F1}, " +
                     $"ExposureScore={metrics.ExposureScore:F2}, OverallScore={metrics.OverallScore:F2}");
        return Task.CompletedTask;
    }
}
