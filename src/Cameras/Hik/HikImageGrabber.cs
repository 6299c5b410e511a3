/*
 * Adapts the SDK stream grabber to the library's IImageGrabber. Frames can arrive in two ways: a
 * registered frame handler wraps each SDK frame with the current capture purpose and passes it to
 * a per-camera ImageProcessing queue, or callers poll with GetImageBufferAsync and hand frames
 * back through FreeImageBufferAsync. The frame and stream-exception handlers are stored in fields,
 * so re-registering first detaches the old delegate and Dispose can detach both. IsGrabbing is set
 * by start and stop. SDK return codes are compared with HikReturnCode.Ok: some failures are only
 * logged or reported as false, while others are thrown.
 */
using ObveTor.Core.Cameras.Callback;
using ObveTor.Core.Enums.Hik;
using ObveTor.Core.Extensions.Hik;
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康图像抓取器
/// </summary>
public class HikImageGrabber : IImageGrabber
{
    /// <summary>
    /// Receives every frame from the registered frame handler. ClearQueue empties it on unregister
    /// and Dispose, and SetTrayId forwards the tray id to it.
    /// </summary>
    private readonly ImageProcessing _imageProcessing;
    private readonly IStreamGrabber _streamGrabber;
    /// <summary>
    /// Holds a single slot. StopGrabbingAsync takes it for its whole run, so concurrent stop calls
    /// execute one after another.
    /// </summary>
    private readonly SemaphoreSlim _grabLock = new(1, 1);
    /// <summary>
    /// The exact delegate instance is stored because -= only removes a handler equal to the one
    /// added, and a newly built lambda would not match.
    /// </summary>
    private EventHandler<FrameGrabbedEventArgs> _grabEventHandler;
    private EventHandler<StreamExceptionEventArgs> _exceptionEventHandler;

    /// <summary>
    /// 当前采集步骤意图
    /// </summary>
    private CapturePurpose _currentPurpose = CapturePurpose.Inspection;
    
    /// <summary>
    /// Each retry waits the base delay times the attempt number: 300, 600 and 900 ms for attempts 1
    /// to 3.
    /// </summary>
    private const int STOP_RETRY_COUNT = 3;            // 停止取流最多尝试次数
    private const int STOP_RETRY_BASE_DELAY_MS = 300;  // 每次失败后的基础延时
    private bool _disposed;

    /// <summary>
    ///     构造函数
    /// </summary>
    public HikImageGrabber(int cameraId, IStreamGrabber streamGrabber)
    {
        CameraId = cameraId;
        _streamGrabber = streamGrabber;
        _imageProcessing = new ImageProcessing(cameraId, 32);
    }

    /// <summary>
    ///     是否正在抓取
    /// </summary>
    /// <returns></returns>
    public bool IsGrabbing { get; set; }

    /// <summary>
    ///     获取相机id
    /// </summary>
    public int CameraId { get; }

    /// <summary>
    ///     注册图像异常事件
    /// </summary>
    public async Task RegisterExceptionEventAsync()
    {
        await Task.Run(() =>
        {
            // A new ExceptionProcessing is built on each call and its OnStreamException becomes
            // the callback that RegisterExceptionEvent wraps.
            var callbackProcessing = new ExceptionProcessing(CameraId);
            // The handler of an earlier call is replaced, so each stream exception is delivered once.
            RegisterExceptionEvent(callbackProcessing.OnStreamException);
        });
    }

    /// <summary>
    ///     注册抓取事件
    /// </summary>
    public async Task RegisterGrabEventAsync()
    {
        await Task.Run(() =>
        {
            // 如果之前已注册并且我们保存了handler，则先解注销，避免重复订阅导致多次回调
            if (_grabEventHandler != null)
            {
                _streamGrabber.FrameGrabedEvent -= _grabEventHandler;
                _grabEventHandler = null;
            }

            // 创建与取流总线耦合的回调，并保存引用以便之后解注销
            _grabEventHandler = (sender, args) =>
            {
                // The frame is wrapped using _currentPurpose as it is when the frame arrives, so a
                // SetCapturePurpose call affects only later frames. An exception is logged here
                // and does not reach the SDK event raiser.
                try
                {
                    // 传递 Purpose 到下游
                    var eventArgs = new HikFrameGrabbedEventArgs(args, _currentPurpose);
                    _imageProcessing.OnImageCallBack(sender, eventArgs);
                }
                catch (Exception)
                {
                    Logger.Error("在异常回调处理中发生错误");
                }
            };

            _streamGrabber.FrameGrabedEvent += _grabEventHandler;
            Logger.Information($"相机 {CameraId} 已注册抓取事件");
        });
    }

    /// <summary>
    ///     注销抓取事件
    /// </summary>
    public async Task UnregisterGrabEventAsync()
    {
        await Task.Run(() =>
        {
            // When no handler is stored, the method returns at once and the processing queue is
            // left as it is.
            if (_grabEventHandler == null)
            {
                // 可能没有注册过
                return;
            }

            try
            {
                // The queue is emptied before the handler is detached, and a failure here does not
                // stop the detach that follows.
                _imageProcessing.ClearQueue();
            }
            catch
            {
                // 忽略
            }

            try
            {
                _streamGrabber.FrameGrabedEvent -= _grabEventHandler;
            }
            catch (Exception)
            {
                // SDK 某些情况下可能抛出异常，记录但不必要崩溃
                Logger.Warning($"相机 {CameraId} 取消 FrameGrabbedEvent 失败（可忽略）");
            }
            finally
            {
                // The field is cleared even if -= threw, so a later register or Dispose does not
                // try to detach this handler again.
                _grabEventHandler = null;
                Logger.Information($"相机 {CameraId} 已注销抓取事件");
            }
        });
    }
    
    /// <summary>
    /// 设置当前采集意图
    /// </summary>
    public void SetCapturePurpose(CapturePurpose purpose)
    {
        // This is a plain field write. The frame handler reads the field on its own thread for
        // each frame.
        _currentPurpose = purpose;
        Logger.Information($"Camera {CameraId} Purpose changed to {purpose}");
    }

    /// <summary>
    ///     设置图像节点数
    /// </summary>
    public async Task<bool> SetImageNodeNumAsync(int num)
    {
        // The cast to uint is unchecked under default settings, so a negative num reaches the SDK
        // as a large count (-1 becomes 4294967295).
        var nRet = await Task.Run(() => { return _streamGrabber.SetImageNodeNum((uint)num); });
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("设置图像节点数失败：" + HikReturnCode.ToErrorMessage(nRet));
        }

        // The result is true only for Ok. A failure is logged and returned as false, not thrown.
        return nRet == HikReturnCode.Ok.Value;
    }

    /// <summary>
    ///     获取有效图像数
    /// </summary>
    public async Task<int> GetValidImageNumAsync()
    {
        uint nValidImageNum = 0;
        // The lambda writes the captured local through the out parameter, and the value is read
        // only after the await has finished.
        var nRet = await Task.Run(() =>
        {
            return _streamGrabber.GetValidImageNum(out nValidImageNum);
        });

        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("获取有效图像数失败：" + HikReturnCode.ToErrorMessage(nRet));
            // A failure is thrown, so it is not taken for an empty buffer.
            throw new Exception("获取有效图像数失败：" + HikReturnCode.ToErrorMessage(nRet));
        }

        return (int)nValidImageNum;
    }

    /// <summary>
    ///     开始抓取
    /// </summary>
    /// <returns></returns>
    public Task StartGrabbingAsync()
    {
        return StartGrabbingAsync(null);
    }

    /// <summary>
    ///     开始抓取
    /// </summary>
    /// <returns></returns>
    public async Task StartGrabbingAsync(GrabStrategy? strategy)
    {
        // A repeated start while IsGrabbing is true does nothing. This method does not take
        // _grabLock.
        if (IsGrabbing) return;

        try
        {
            // With a null strategy the parameterless SDK overload is used; otherwise the strategy
            // is converted with ToMv.
            var startResult = strategy != null
                ? _streamGrabber.StartGrabbing(strategy.ToMv())
                : _streamGrabber.StartGrabbing();

            if (startResult != HikReturnCode.Ok.Value)
            {
                IsGrabbing = false;
                Logger.Error("开启取流失败: " + HikReturnCode.ToErrorMessage(startResult));
                return;
            }

            IsGrabbing = true; 
            Logger.Information($"相机 {CameraId} 已进入拍照模式准备采集");

            // 短暂延时让首次帧到达内部缓冲
            await Task.Delay(20);
        }
        catch (Exception)
        {
            // The exception is logged and not rethrown, so callers must read IsGrabbing to learn
            // whether the start succeeded.
            Logger.Error("StartGrabbing 调用异常");
        }
    }

    /// <summary>
    ///     停止/取消抓取
    /// </summary>
    public async Task StopGrabbingAsync()
    {
        // The lock is acquired before IsGrabbing is checked, so a second concurrent stop sees the
        // flag already cleared and returns.
        await _grabLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // This return is inside the try block, so the finally still releases the semaphore.
            if (!IsGrabbing) return;

            var stopped = false;

            for (var attempt = 0; attempt < STOP_RETRY_COUNT && !stopped; attempt++)
            {
                try
                {
                    // A non-zero return code from StopGrabbing is thrown, so it is retried like an
                    // exception.
                    var stopResult = await Task.Run(() => _streamGrabber.StopGrabbing()).ConfigureAwait(false);
                    // Because the error is thrown, a bad return code goes through the same catch,
                    // logging and back-off as an SDK exception.
                    if (stopResult != HikReturnCode.Ok.Value)
                        throw new Exception("停止取流失败: " + HikReturnCode.ToErrorMessage(stopResult));
                    
                    // The grabber is marked stopped only after this wait completes.
                    await Task.Delay(150).ConfigureAwait(false); // 150ms
                    
                    stopped = true;
                    IsGrabbing = false;
                    Logger.Information($"相机 {CameraId} 停止取流成功（尝试 {attempt + 1} 次）");
                    break;
                }
                catch (Exception exStop)
                {
                    // 如果是网络类异常，重试
                    if (exStop.Message.Contains("网络", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warning($"第 {attempt + 1} 次停止取流遇到网络异常，等待重试...");
                        // Example: a failure on the second attempt (attempt = 1) waits 600 ms
                        // before the loop tries again.
                        await Task.Delay(STOP_RETRY_BASE_DELAY_MS * (attempt + 1)).ConfigureAwait(false);
                    }
                    else
                    {
                        // 对于其他异常，记录后继续重试直到达到最大次数
                        Logger.Warning($"第 {attempt + 1} 次停止取流遇到异常，重试或放弃");
                        await Task.Delay(STOP_RETRY_BASE_DELAY_MS * (attempt + 1)).ConfigureAwait(false);
                    }
                }
            }

            // The flag is still false only when all three attempts failed. The buffer is cleared
            // below in either case.
            if (!stopped)
            {
                Logger.Error($"相机 {CameraId} 多次尝试后仍未停止取流，继续做资源清理");
                // 即使 SDK 报告失败，也将 IsGrabbing 标志设为 false，以避免高层重复尝试
                IsGrabbing = false;
            }

            try
            {
                // This wait and buffer clear run whether or not StopGrabbing succeeded. A failed
                // clear is only logged.
                await Task.Delay(80);
                _streamGrabber.ClearImageBuffer();
            }
            catch (Exception)
            {
                Logger.Warning($"相机 {CameraId} 清空图像缓存失败（可接受）");
            }
        }
        catch (Exception)
        {
            Logger.Error($"相机 {CameraId} 停止抓取错误");
        }
        finally
        {
            // The semaphore is released on every path, including the early return and any
            // exception.
            _grabLock.Release();
        }
    }

    /// <summary>
    ///     设置输出缓存
    /// </summary>
    /// <param name="size"></param>
    /// <returns></returns>
    public async Task<bool> SetOutputQueueSizeAsync(int size)
    {
        var nRet = await Task.Run(() => { return _streamGrabber.SetOutputQueueSize((uint)size); });
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("设置输出缓存个数失败: " + HikReturnCode.ToErrorMessage(nRet));
        }

        // The result is true only for Ok. A failure is logged and returned as false.
        return nRet == HikReturnCode.Ok.Value;
    }

    /// <summary>
    ///     获取图像缓存
    /// </summary>
    /// <param name="timeoutInMs"></param>
    /// <returns></returns>
    public async Task<ICameraFrame> GetImageBufferAsync(int timeoutInMs)
    {
        return await Task.Run(() =>
        {
            // The SDK call waits up to timeoutInMs on a pool thread. Any non-Ok code is logged and
            // thrown, so callers never receive a null frame.
            var nRet = _streamGrabber.GetImageBuffer((uint)timeoutInMs, out var pFrame);
            if (nRet == HikReturnCode.Ok.Value)
            {
                return new HikCameraFrame(pFrame);
            }

            Logger.Error("获取图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
            throw new Exception("获取图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
        });
    }

    /// <summary>
    ///     释放图像缓存
    /// </summary>
    /// <param name="frame"></param>
    /// <exception cref="Exception"></exception>
    public async Task FreeImageBufferAsync(ICameraFrame frame)
    {
        await Task.Run(() =>
        {
            // The frame must be a HikCameraFrame, because its FrameOut is what the SDK frees. Any
            // other type fails the cast inside Task.Run, and the error surfaces at the await.
            var nRet = _streamGrabber.FreeImageBuffer(((HikCameraFrame)frame).FrameOut);
            if (nRet != HikReturnCode.Ok.Value)
            {
                Logger.Error("释放图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
                throw new Exception("释放图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
            }
        });
    }

    /// <summary>
    ///     清空缓存
    /// </summary>
    /// <returns></returns>
    public Task ClearImageBufferAsync()
    {
        // Runs synchronously on the caller's thread. A failed clear is tried once more, and
        // failures are only logged, so the returned task is always already completed.
        var nRet = _streamGrabber.ClearImageBuffer();
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("第一次清除图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
        }

        if (nRet == HikReturnCode.Ok.Value)
        {
            return Task.CompletedTask;
        }

        nRet = _streamGrabber.ClearImageBuffer();
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("第二次清除图像缓存失败: " + HikReturnCode.ToErrorMessage(nRet));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Forwards the tray id to the frame processing queue. The grabber itself keeps no copy.
    /// </summary>
    public void RefreshTrayId(string trayId)
    {
        _imageProcessing.SetTrayId(trayId);
    }

    /// <summary>
    ///     注册异常回调
    /// </summary>
    /// <param name="callback"></param>
    private void RegisterExceptionEvent(EventHandler<IImageExceptionEventArgsEx> callback)
    {
        // With a null callback, any handler registered earlier stays attached.
        if (callback == null)
        {
            Logger.Warning("提供的异常回调函数为空，无法注册异常事件");
            return;
        }

        if (_exceptionEventHandler != null)
            _streamGrabber.StreamExceptionEvent -= _exceptionEventHandler;
        // The assignment inside += stores the wrapper in the field and subscribes that same
        // instance, so it can be removed later.
        _streamGrabber.StreamExceptionEvent += _exceptionEventHandler = (sender, args) =>
        {
            try
            {
                var eventArgs = new HikImageExceptionEventArgsEx(args);
                callback.Invoke(sender, eventArgs);
            }
            catch (Exception)
            {
                Logger.Error("在异常回调处理中发生错误");
            }
        };
    }

    /// <summary>
    ///     资源清理
    /// </summary>
    public void Dispose()
    {
        // The flag makes a second Dispose call do nothing.
        if (_disposed) return;

        // The frame handler and the stream-exception handler are both detached from the SDK grabber.
        if (_grabEventHandler != null)
        {
            _streamGrabber.FrameGrabedEvent -= _grabEventHandler;
            _grabEventHandler = null;
        }

        if (_exceptionEventHandler != null)
            _streamGrabber.StreamExceptionEvent -= _exceptionEventHandler;

        // ClearQueue is reached only on the first Dispose call, after both handlers are detached.
        _imageProcessing?.ClearQueue();

        _disposed = true;
    }
}
