/*
 * Wraps one MvCameraControl device behind ICamera, handing frame work to a grabber object and node
 * reads and writes to a parameters object, both built in the constructor. OpenAsync retries the
 * open, then sets up the heartbeat, packet size, frame rate and frame counter and sets IsReady.
 * The three Start methods require IsReady, reset the camera to a safe state and then set the
 * acquisition and trigger nodes before grabbing. One SemaphoreSlim serializes open, close, the
 * Start methods and exposure changes; the other members run without it. Dispose stops grabbing,
 * closes and releases the device and clears IsReady.
 */
using ObveTor.Core.Enums.Hik;
using ObveTor.Core.Extensions.Hik;
using MvCameraControl;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Devices;
using Raynova.Baselib.Model.RecipeInfo;

namespace ObveTor.Core.Cameras.Hik;

public class HikCamera : ICamera
{
    /// <summary>
    /// Read in OpenAsync (node count, heartbeat, frame rate) and in the Start methods (nominal
    /// exposure, trigger filter).
    /// </summary>
    private readonly CameraParameterSettings _cameraSettings;

    private readonly IDevice _device;
    /// <summary>
    /// Holds a count of one and is not reentrant, so a method holding it must not call another
    /// method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _cameraLock = new(1, 1);

    /// <summary>
    /// Number of Open attempts in OpenAsync; zero or a negative value means no attempt, and
    /// OpenAsync returns false.
    /// </summary>
    private readonly int _maxOpenTime;

    private bool _isDisposed;
    /// <summary>
    /// Zero means the size has not been queried yet; after the first successful query the value is
    /// kept, so later opens reuse it.
    /// </summary>
    private int _optimalPacketSize;

    #region 实例属性

    /// <summary>
    /// Read on every Open attempt, so a change takes effect at the next open.
    /// </summary>
    public CameraAccessMode AccessMode { get; set; } = CameraAccessMode.Exclusive;

    #endregion

    public HikCamera(
        int cameraId,
        IBaseDeviceInfo deviceInfo,
        CameraParameterSettings cameraSettings
    )
    {
        _cameraSettings = cameraSettings;

        Logger.Debug($"初始化海康相机实例 cameraId:{cameraId}");
        CameraId = cameraId;

        // When the factory returns null, construction stops here, before the grabber and parameter
        // objects exist.
        _device = DeviceFactory.CreateDevice(deviceInfo.ToMv())
                  ?? throw new InvalidOperationException($"无法创建设备 {CameraId} 实例");

        _maxOpenTime = cameraSettings.MaxOpenTime;

        // The grabber, the parameters and the update manager all work on the same underlying
        // device.
        ImageGrabber = new HikImageGrabber(cameraId, _device.StreamGrabber);
        Parameters = new HikCameraParameters(_device.Parameters, cameraId);
        UpdateManage = new HikUpdateManage(_device);
    }

    #region 属性

    private ICameraParameters Parameters { get; }
    private IImageGrabber ImageGrabber { get; }
    public IUpdateManage UpdateManage { get; }

    /// <summary>
    /// Set to true only at the end of a successful OpenAsync, and cleared by CloseAsync and
    /// Dispose.
    /// </summary>
    public bool IsReady { get; private set; }

    public int CameraId { get; }

    public bool IsGrabbing => ImageGrabber.IsGrabbing;

    #endregion


    #region 私有

    /// <summary>
    /// For a device that is not GigE the query throws, so OpenAsync fails after the device is
    /// already open and IsReady stays unchanged.
    /// </summary>
    private async Task SetOptimalPacketSize()
    {
        if (_optimalPacketSize == 0)
            _optimalPacketSize = await GetOptimalPacketSizeAsync();

        await Parameters.SetPacketSizeAsync(_optimalPacketSize);
    }

    /// <summary>
    /// The SDK call is synchronous; its result is wrapped in an already completed task.
    /// </summary>
    private Task<int> GetOptimalPacketSizeAsync()
    {
        if (_device is not IGigEDevice ethDevice)
            throw new Exception("只能获取网线设备的通讯包大小");

        var nRet = ethDevice.GetOptimalPacketSize(out var packetSize);

        if (nRet == HikReturnCode.Ok.Value)
            return Task.FromResult(packetSize);

        Logger.Error($"获取通讯包大小失败: {HikReturnCode.ToErrorMessage(nRet)}");

        throw new Exception("获取通讯包大小失败");
    }

    #endregion

    #region 设备连接操作

    /// <summary>
    /// 开启设备
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task<bool> OpenAsync()
    {
        await _cameraLock.WaitAsync();
        try
        {
            // A ready, connected camera returns at once without reconfiguring; a ready camera that
            // lost its connection is reopened and configured from scratch.
            if (IsReady && _device.IsConnected)
                return true;

            Logger.Debug($"相机 {CameraId} 正在打开...");

            var opened = false;
            // With _maxOpenTime 3 and every attempt failing, Open runs three times with a
            // one-second pause after each, about 3 s in all, then false is returned.
            for (var i = 0; i < _maxOpenTime; i++)
            {
                var result = _device.Open(AccessMode.ToMv());
                if (result == HikReturnCode.Ok.Value)
                {
                    Logger.Debug($"第 {i + 1} 次打开相机{CameraId}成功");
                    opened = true;
                    break;
                }

                Logger.Warning($"第 {i + 1} 次打开相机{CameraId}失败: {HikReturnCode.ToErrorMessage(result)}");
                await Task.Delay(1000);
            }

            // IsReady is not changed on this path, so a camera that was ready before keeps that
            // flag.
            if (!opened)
                return false;

            // Set while grabbing is still stopped; the grab event is registered last, after every
            // node has been written.
            await ImageGrabber.SetImageNodeNumAsync(_cameraSettings.ImageNodeNum);

            // 确保进入安全状态
            await ResetToSafeState();

            await Parameters.SetHeartbeatTimeoutAsync(_cameraSettings.HeartbeatTimeout);
            await SetOptimalPacketSize();
            await Parameters.SetAcquisitionFrameRateEnableAsync(true);
            await Parameters.SetAcquisitionFrameRateAsync(_cameraSettings.AcquisitionFrameRate);
            await Parameters.InitFrameCounterAsync();
            await ImageGrabber.RegisterGrabEventAsync();

            IsReady = true;
            Logger.Information($"相机 {CameraId} 已准备就绪");
            return true;
        }
        finally
        {
            _cameraLock.Release();
        }
    }

    /// <summary>
    /// A failed close throws and leaves IsReady as it was.
    /// </summary>
    public async Task CloseAsync()
    {
        await _cameraLock.WaitAsync();
        try
        {
            // Only the connection state is checked. Closing a device that is already disconnected
            // returns without error and marks the instance not ready, so a later OpenAsync reopens it.
            if (!_device.IsConnected)
            {
                Logger.Warning("设备未连接，无需关闭");
                IsReady = false;
                return;
            }

            // Task.Run keeps the blocking SDK close off the caller's thread.
            var result = await Task.Run(() => _device.Close());
            if (result != HikReturnCode.Ok.Value)
            {
                Logger.Error($"相机 {CameraId} 关闭设备失败: {HikReturnCode.ToErrorMessage(result)}");
                throw new Exception("关闭设备失败");
            }

            IsReady = false;
        }
        finally
        {
            _cameraLock.Release();
        }
    }

    #endregion

    #region 相机业务操作

    /// <summary>
    /// 开始采集图像
    /// </summary>
    /// <param name="purpose">开始采集的目的</param>
    /// <returns></returns>
    public async Task StartBrowse(CapturePurpose purpose)
    {
        // Sets up free-running continuous capture in Mono8 at the nominal exposure, with trigger
        // and auto exposure off.
        if (!IsReady)
            throw new InvalidOperationException($"相机 {CameraId} 未准备好，无法开始浏览");

        // A dropped connection is reopened before the lock is taken, since OpenAsync takes the
        // same lock.
        if (!_device.IsConnected)
            await OpenAsync();

        await _cameraLock.WaitAsync();
        try
        {
            Logger.Debug($"相机 {CameraId} 正在开启浏览模式...");

            // 确保进入安全状态
            await ResetToSafeState();

            await Parameters.SetAcquisitionModeAsync(AcquisitionMode.Continuous);
            await Parameters.SetTriggerModeAsync(TriggerMode.Off);
            await Parameters.SetExposureAutoModeAsync(ExposureAutoMode.Off);
            await Parameters.SetPixelTypeAsync(PixelType.Mono8);
            await Parameters.SetExposureTimeAsync(_cameraSettings.ExposureTimeNominal);
            ImageGrabber.SetCapturePurpose(purpose);
            await ImageGrabber.StartGrabbingAsync();

            Logger.Debug($"相机 {CameraId} 参数列表：{Parameters.Cache.ToDetailString()}");
        }
        catch (Exception)
        {
            // Grabbing is stopped as far as possible, and any error from that stop is dropped so
            // the original exception is the one rethrown.
            Logger.Error($"相机 {CameraId} StartBrowse 失败");

            // 如果出错，尝试重置状态
            try
            {
                await ImageGrabber.StopGrabbingAsync();
            }
            catch
            {
                // ignored
            }

            throw;
        }
        finally
        {
            _cameraLock.Release();
        }
    }

    /// <summary>
    /// 开启触发模式
    /// </summary>
    public async Task StartCaptureHard()
    {
        // Sets up external triggering on Line0 with the configured trigger filter, in continuous
        // Mono8 acquisition with auto exposure off.
        if (!IsReady)
            throw new InvalidOperationException($"相机 {CameraId} 未准备好，无法启动硬触发");

        if (!_device.IsConnected)
            await OpenAsync();

        await _cameraLock.WaitAsync();
        try
        {
            Logger.Debug($"相机 {CameraId} 正在开启硬触发模式...");

            // 确保进入安全状态
            await ResetToSafeState();

            await Parameters.SetAcquisitionModeAsync(AcquisitionMode.Continuous);
            await Parameters.SetPixelTypeAsync(PixelType.Mono8);
            await Parameters.SetExposureAutoModeAsync(ExposureAutoMode.Off);
            await Parameters.SetTriggerModeAsync(TriggerMode.On);
            await Parameters.SetTriggerSourceAsync(TriggerSource.Line0);
            await Parameters.SetTriggerFilterAsync(_cameraSettings.TriggerFilter);

            await Task.Delay(10);

            Logger.Debug($"相机 {CameraId} 参数列表：");
            Logger.Debug(Parameters.Cache.ToDetailString());

            // 开始采集
            Logger.Debug($"相机 {CameraId} 开始采集");

            // 设定为检测采集
            ImageGrabber.SetCapturePurpose(CapturePurpose.Inspection);
            // 清空图像缓冲区
            await ImageGrabber.ClearImageBufferAsync();
            // Here the buffer is cleared before grabbing starts; the soft-trigger path clears it
            // after grabbing starts.
            await ImageGrabber.StartGrabbingAsync();

            Logger.Debug($"相机 {CameraId} 已清空残留图像缓冲");
        }
        catch (Exception)
        {
            Logger.Error($"相机 {CameraId} StartTriggerHard 失败");
            try
            {
                await ImageGrabber.StopGrabbingAsync();
            }
            catch
            {
                // ignored
            }

            throw;
        }
        finally
        {
            _cameraLock.Release();
        }
    }

    /// <summary>
    /// 开启软触发模式
    /// </summary>
    public async Task StartCaptureSoft()
    {
        // Same as the hardware path except that the trigger source is software and no trigger
        // filter is set.
        if (!IsReady)
            throw new InvalidOperationException($"相机 {CameraId} 未准备好，无法启动软件触发");

        if (!_device.IsConnected)
            await OpenAsync();

        await _cameraLock.WaitAsync();
        try
        {
            Logger.Debug($"相机 {CameraId} 正在开启软触发模式...");

            // 确保进入安全状态
            await ResetToSafeState();

            await Parameters.SetAcquisitionModeAsync(AcquisitionMode.Continuous);
            await Parameters.SetPixelTypeAsync(PixelType.Mono8);
            await Parameters.SetExposureAutoModeAsync(ExposureAutoMode.Off);
            await Parameters.SetTriggerModeAsync(TriggerMode.On);
            await Parameters.SetTriggerSourceAsync(TriggerSource.Software);


            await Task.Delay(10);
            Logger.Debug(Parameters.Cache.ToDetailString());

            // 开始采集
            // 设定为检测采集
            ImageGrabber.SetCapturePurpose(CapturePurpose.Inspection);
            // Grabbing starts first, and the clear that follows drops any frame already queued.
            await ImageGrabber.StartGrabbingAsync();
            // 清空图像缓冲区
            await ImageGrabber.ClearImageBufferAsync();

            Logger.Debug($"相机 {CameraId} 已清空残留图像缓冲");
        }
        catch (Exception)
        {
            Logger.Error($"相机 {CameraId} StartTriggerSoft 失败");

            try
            {
                await ImageGrabber.StopGrabbingAsync();
            }
            catch
            {
                // ignored
            }

            throw;
        }
        finally
        {
            _cameraLock.Release();
        }
    }

    /// <summary>
    /// Passed straight to the grabber, with no readiness check and no lock.
    /// </summary>
    public void RefreshTrayId(string trayId)
    {
        ImageGrabber.RefreshTrayId(trayId);
    }

    /// <summary>
    /// 停止采集
    /// </summary>
    public async Task StopGrabbingAsync()
    {
        // Without IsReady this only logs and returns; it also runs without the lock.
        if (!IsReady)
        {
            Logger.Warning($"相机 {CameraId} 未准备好，停止取流失败");
            return;
        }

        await ImageGrabber.StopGrabbingAsync();
    }


    /// <summary>
    /// 获取图像数据缓冲区
    /// </summary>
    /// <param name="timeoutInMs"></param>
    /// <returns></returns>
    public async Task<ICameraFrame> GetImageBufferAsync(int timeoutInMs)
    {
        if (!IsReady)
            throw new InvalidOperationException($"相机 {CameraId} 未准备好，无法获取图像数据");

        return await ImageGrabber.GetImageBufferAsync(timeoutInMs);
    }

    /// <summary>
    /// 释放图像缓冲区
    /// </summary>
    /// <param name="frame"></param>
    public async Task FreeImageBufferAsync(ICameraFrame frame)
    {
        // Without IsReady the frame is not handed back to the grabber; only a warning is logged.
        if (!IsReady)
        {
            Logger.Warning($"相机 {CameraId} 未准备好，无法释放图像缓存");
            return;
        }

        await ImageGrabber.FreeImageBufferAsync(frame);
    }


    /// <summary>
    /// 设置曝光时间
    /// </summary>
    /// <param name="exposureTimeMiuS">微妙（unit：μs）</param>
    /// <returns></returns>
    public async Task SetExposureTime(long exposureTimeMiuS)
    {
        // While grabbing, acquisition is stopped and switched to single frame, trigger and auto
        // exposure are turned off, the exposure is written and checked, and the finally block
        // restores the trigger mode and acquisition mode and restarts grabbing.
        if (!IsReady)
            throw new InvalidOperationException($"相机 {CameraId} 未准备好，无法设置曝光时间");

        await _cameraLock.WaitAsync();

        var isGrabbing = IsGrabbing;
        // Replaced from the cache only when grabbing; this value is used only on the restart path.
        var originalMode = AcquisitionMode.Continuous;
        // The trigger mode on entry is written back in the finally block.
        var originalTrigger = Parameters.Cache.TriggerMode ?? TriggerMode.Off;

        try
        {
            if (isGrabbing)
            {
                Logger.Debug("正在采集中，开始停止采集");
                originalMode = Parameters.Cache.AcquisitionMode ??
                               AcquisitionMode.Continuous;
                // 发送采集停止命令
                await Parameters.SetAcquisitionStopAsync();
                // 停止取流
                await ImageGrabber.StopGrabbingAsync();
                // 采集模式修改为单帧，修改清空会立即退出取流
                await Parameters.SetAcquisitionModeAsync(AcquisitionMode.SingleFrame);

                // 50 ms pause after the mode change, before the trigger and exposure nodes are
                // written.
                await Task.Delay(50);
            }

            // 关闭触发模式和自动曝光
            await Parameters.SetTriggerModeAsync(TriggerMode.Off);
            await Parameters.SetExposureAutoModeAsync(ExposureAutoMode.Off);

            await Task.Delay(20);

            // For example, a call with 5000 μs passes only if the cache then reads 5000; any other
            // value throws, and the finally block still restores the camera.
            await Parameters.SetExposureTimeAsync(exposureTimeMiuS);
            // A rejected write is only logged there; the cache takes the value only once written.
            if (Parameters.Cache.ExposureTime != exposureTimeMiuS)
                throw new Exception($"相机 {CameraId} 曝光时间 {exposureTimeMiuS} 未生效");

            Logger.Debug($"设置曝光时间：{exposureTimeMiuS}");
        }
        catch (Exception)
        {
            Logger.Error($"相机 {CameraId} 设置曝光时间失败");
            throw;
        }
        finally
        {
            // The original trigger mode and acquisition mode are restored before grabbing
            // restarts, so a camera that was hardware or software triggered comes back triggered.
            // The lock is released even when a restore step throws.
            try
            {
                await Parameters.SetTriggerModeAsync(originalTrigger);
                if (isGrabbing)
                {
                    await Parameters.SetAcquisitionModeAsync(originalMode);
                    await ImageGrabber.StartGrabbingAsync();
                    Logger.Debug("重新进入采集成功");
                }
            }
            finally
            {
                _cameraLock.Release();
            }
        }
    }

    /// <summary>
    /// 软触发
    /// </summary>
    public async Task TriggerSoftware()
    {
        // Checks the cached trigger source, so the cache must show the software source set by
        // StartCaptureSoft; there is no readiness check and no lock.
        if (Parameters.Cache.TriggerSource != TriggerSource.Software)
            throw new Exception("只有在软触发源时才能发起软触发");

        if (!IsGrabbing)
            throw new Exception("相机未开始采集");

        await Parameters.TriggerSoftwareAsync();
    }

    /// <summary>
    /// ResetToSafeState stops grabbing and disables the trigger, and neither is restored here, so a
    /// Start method must run again before frames arrive; this runs without the lock or a readiness
    /// check.
    /// </summary>
    public async Task ApplyRecipe(CameraRecipe cameraRecipe)
    {
        await ResetToSafeState();
        await Parameters.SetExposureTimeAsync(cameraRecipe.ExposureTime);
        if (Parameters.Cache.ExposureTime != cameraRecipe.ExposureTime)
            throw new Exception($"相机 {CameraId} 曝光时间 {cameraRecipe.ExposureTime} 未生效");
    }

    /// <summary>
    /// 重置图像帧计数器。
    /// </summary>
    /// <returns></returns>
    public async Task ResetFrameCounter()
    {
        await Parameters.ResetFrameCounterAsync();
    }

    /// <summary>
    /// 读取所有参数。
    /// </summary>
    /// <returns>所有参数</returns>
    public async Task<CameraParameter> ReadAllParameters()
    {
        // Delegates to the parameters object and logs the read.
        var cameraParameter = await Parameters.ReadAllParametersAsync();

        Logger.Information($"相机 {CameraId} 读取所有参数成功");

        return cameraParameter;
    }

    /// <summary>
    /// 开启设备指定事件。
    /// </summary>
    /// <param name="eventName"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task EventNotificationOn(string eventName)
    {
        // Task.Run keeps the blocking SDK call off the caller's thread; a non-Ok code is logged
        // and thrown with the SDK message.
        var result = await Task.Run(() => _device.EventNotificationOn(eventName));
        if (result == HikReturnCode.Ok.Value)
            return;
        Logger.Error("开启设备指定事件失败: " + HikReturnCode.ToErrorMessage(result));
        throw new Exception("开启设备指定事件失败: " + HikReturnCode.ToErrorMessage(result));
    }

    /// <summary>
    /// 关闭设备指定事件。
    /// </summary>
    /// <param name="eventName"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task EventNotificationOff(string eventName)
    {
        var result = await Task.Run(() => _device.EventNotificationOff(eventName));
        if (result == HikReturnCode.Ok.Value)
            return;
        Logger.Error("关闭设备指定事件失败: " + HikReturnCode.ToErrorMessage(result));
        throw new Exception("关闭设备指定事件失败: " + HikReturnCode.ToErrorMessage(result));
    }

    #endregion


    #region 资源清理

    /// <summary>
    /// With disposing false, only the flags are set, so the device and grabber are not released on
    /// this path.
    /// </summary>
    ~HikCamera()
    {
        try
        {
            Dispose(false);
        }
        catch
        {
            // ignored
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放相机资源
    /// </summary>
    /// <remarks>
    /// 关闭相机流程：
    /// 1. 停止取流
    /// 2. 关闭设备
    /// 3. 释放设备资源
    /// 
    /// 安全特性：
    /// - 使用 _isDisposed 标记避免多次释放
    /// - 异常捕获并记录日志
    /// - 确保资源优雅释放
    /// </remarks>
    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls no-ops.
        if (_isDisposed)
            return;

        // 即使 IsReady 为 false，也尝试释放资源（可能是打开失败但资源仍被占用）
        if (disposing)
        {
            // 释放托管资源
            try
            {
                // Wait with a timeout returns once 3 s pass, even if the stop has not finished; a
                // faulted task throws an AggregateException that the catch below absorbs.
                if (ImageGrabber.IsGrabbing)
                {
                    ImageGrabber.StopGrabbingAsync().Wait(3000);
                }

                ImageGrabber.UnregisterGrabEventAsync().Wait(1000);
                ImageGrabber.Dispose();
            }
            catch (Exception)
            {
                Logger.Warning($"相机 {CameraId} StopGrabbing 或事件注销失败（可接受）");
            }

            // ⚠️ 关键：关闭设备并释放资源
            try
            {
                // A close that returns an error code is only logged, and the release below still
                // runs.
                if (_device.IsConnected)
                {
                    var result = _device.Close();
                    if (result != HikReturnCode.Ok.Value)
                    {
                        Logger.Warning($"关闭相机 {CameraId} 返回 {result}");
                    }
                }
            }
            catch (Exception)
            {
                Logger.Warning($"关闭相机 {CameraId} 时抛出异常（可接受）");
            }

            // 释放设备
            try
            {
                // The device is released in its own try, so a failed stop or close above does not
                // skip it.
                _device.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("释放设备时发生异常: {Message}", ex.Message);
            }

            // 释放参数
            Parameters.Dispose();
        }

        // Set on both paths, including the finalizer path.
        _isDisposed = true;
        IsReady = false;
    }

    /// <summary>
    /// 重置相机到安全状态
    /// </summary>
    /// <remarks>
    /// 在开始新的采集操作前调用，确保相机处于安全状态
    /// </remarks>
    public async Task ResetToSafeState()
    {
        // If stopping the grabber throws, the trigger mode is not written; either failure is only
        // logged, so callers proceed as if the reset succeeded.
        try
        {
            // 停止取流
            await ImageGrabber.StopGrabbingAsync();

            // 直接设置触发模式为关闭，避免验证失败
            await Parameters.SetTriggerModeAsync(TriggerMode.Off);

            // 短暂延迟确保状态稳定
            await Task.Delay(50);
        }
        catch (Exception)
        {
            Logger.Warning("重置相机状态时发生异常");
        }
    }

    #endregion
}
