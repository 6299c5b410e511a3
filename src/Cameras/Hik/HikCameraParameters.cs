/*
 * Exposes one camera's settings as typed async getters and setters over the MvCameraControl
 * parameter interface, plus a few commands and frame-counter helpers. Setters go through SetAsync,
 * which applies an optional range check and maps domain types to SDK values with ToMv. SetAsync
 * then calls SetValueAsync, which holds a one-slot semaphore and dispatches on the value's runtime
 * type to a helper that runs the blocking SDK call on the thread pool. Getters go through
 * GetValueAsync, which picks a reader by the requested type, logs failures and returns the type's
 * default instead of throwing. Most getters and successful setters store their value in Cache, and
 * several setters first read a gating node (trigger mode, auto exposure, frame-rate enable) and
 * return silently when it is not in the needed state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ObveTor.Core.Enums.Hik;
using ObveTor.Core.Extensions.Hik;
using MvCameraControl;
using static ObveTor.Core.Cameras.Hik.MyCamera;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;

#pragma warning disable CS8618

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
/// The SDK parameter interface handles every node read and write, and cameraId appears only in log
/// messages.
/// </summary>
public class HikCameraParameters(IParameters parameters, int cameraId) : ICameraParameters
{
    /// <summary>
    /// One-slot semaphore that serializes only the body of SetValueAsync. Getters, commands sent
    /// through SetCommandAsync and the direct SetEnumValueByStringAsync calls run outside it.
    /// SemaphoreSlim is not reentrant, so nothing inside the locked section may call SetValueAsync
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _asyncLock = new(1, 1);
    private bool _isDisposed;
    
    /// <summary>
    /// Mirror of the last known values. Getters store what they read, which is 0 or null after a
    /// failed read. Setters store the requested value only after the write reports success, not a
    /// value read back from the camera.
    /// </summary>
    public CameraParameter Cache { get; set; } = new();

    #region IDisposable

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return at once. The method only records the disposed state and stops the
        // finalizer from running, and no other member checks the flag.
        if (_isDisposed) return;
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 析构函数
    /// </summary>
    ~HikCameraParameters()
    {
        // Runs only if Dispose was never called, since Dispose suppresses finalization.
        Dispose();
    }

    #endregion

    /// <summary>
    /// Compares against a fixed set of five SDK return codes. Only the two enum setters use it,
    /// logging these codes as an unsupported parameter rather than as a failed write.
    /// </summary>
    private static bool ShouldIgnoreParameterError(int ret)
    {
        // The hex literals exceed int.MaxValue, so unchecked casts reinterpret them as the
        // negative ints the SDK returns.
        return ret == unchecked((int)0x80000008) ||
               ret == unchecked((int)0x80000103) ||
               ret == unchecked((int)0x80000105) ||
               ret == unchecked((int)0x80000106) ||
               ret == unchecked((int)0x80000203);
    }

    #region 赋值函数

    /// <summary>
    /// 设置曝光时间
    /// </summary>
    /// <param name="exposureTime">期望曝光时间</param>
    public async Task SetExposureTimeAsync(long exposureTime)
    {
        // Exposure time is only written while auto exposure reads back as Off. A failed read
        // yields null, which also skips the write.
        var autoMode = await GetExposureAutoModeAsync();
        if (autoMode != ExposureAutoMode.Off) return;
        // The long is converted to float before validation, so the accepted range is greater than
        // 0 up to 10,000,000 inclusive. A rejected value returns false without touching the
        // camera.
        var written = await SetAsync<float>(
            key: "ExposureTime",
            value: exposureTime,
            name: "曝光时间",
            validator: v => v is > 0f and <= 10000000f);
        if (written)
        {
            Cache.ExposureTime = exposureTime;
            // Waits exposureTime/1000 plus 10 milliseconds, with a floor of 30. For example, 50000
            // gives 50+10=60 ms, while 10000 gives 20, which is raised to 30 ms. Integer division
            // drops the remainder, so 1999 counts as 1.
            await Task.Delay(Math.Max(30, (int)(exposureTime / 1000) + 10));
        }
    }

    /// <summary>
    /// 设置增益
    /// </summary>
    /// <param name="gain">期望增益</param>
    public async Task SetGainAsync(double gain)
    {
        // As with exposure time, gain is only written when auto exposure reads back as Off.
        var autoMode = await GetExposureAutoModeAsync();
        if (autoMode != ExposureAutoMode.Off) return;
        // The double must be greater than 0 and at most 60, and SetValueAsync narrows it to float
        // before it reaches the SDK.
        var written = await SetAsync(
            key: "Gain",
            value: gain,
            name: "增益",
            validator: v => v is > 0 and <= 60);
        if (written)
        {
            Cache.Gain = gain;
        }
    }

    /// <summary>
    /// 设置触发边沿
    /// </summary>
    /// <param name="polarity">期望极性</param>
    public async Task SetTriggerPolarityAsync(TriggerPolarity polarity)
    {
        // Polarity is only written while the trigger mode reads back as On.
        var oldTriggerMode = await GetTriggerModeAsync();
        if (oldTriggerMode != TriggerMode.On) return;
        var written = await SetAsync(
            key: "TriggerPolarity",
            value: polarity,
            name: "触发极性");
        if (written)
        {
            Cache.TriggerPolarity = polarity;
        }

        // Trigger mode is read again before the counter is synced. The sync also runs when the
        // polarity write returned false, as long as the mode is still On.
        var triggerMode = await GetTriggerModeAsync();
        if (triggerMode != TriggerMode.On) return;
        try
        {
            // Any polarity other than RisingEdge maps to the FallingEdge symbol.
            var activation = polarity == TriggerPolarity.RisingEdge ? "RisingEdge" : "FallingEdge";
            await SetEnumValueByStringAsync("CounterTriggerActivation", activation);
        }
        catch (InvalidOperationException ex)
        {
            // A failed counter sync is only logged, so the method still completes normally.
            Logger.Warning($"同步相机 {cameraId} 的CounterTriggerActivation " +
                           $"失败（可能不支持）：{ex.Message}");
        }
    }

    /// <summary>
    /// 设置触发滤波
    /// </summary>
    /// <param name="filter">期望滤波</param>
    public async Task SetTriggerFilterAsync(int filter)
    {
        var mode = await GetTriggerModeAsync();
        if (mode != TriggerMode.On) return;
        // Selects Line0 first so that LineDebouncerTime refers to that line. This enum write
        // bypasses the lock and does not stop the method if the camera rejects it.
        await SetEnumValueByStringAsync("LineSelector", "Line0");
        // Accepts 0 to 2000 inclusive. Out-of-range values return without a write or a log entry.
        var written = await SetAsync(
            key: "LineDebouncerTime",
            value: filter,
            name: "触发滤波",
            validator: v => v is >= 0 and <= 2000);
        if (written)
        {
            Cache.TriggerFilter = filter;
        }
    }

    /// <summary>
    /// 设置触发延时
    /// </summary>
    /// <param name="delay">期望延时</param>
    public async Task SetTriggerDelayAsync(int delay)
    {
        var mode = await GetTriggerModeAsync();
        if (mode != TriggerMode.On) return;
        // Accepts 0 to 10000 inclusive, and only while trigger mode is On.
        var written = await SetAsync(
            key: "TriggerDelay",
            value: delay,
            name: "触发延时",
            validator: v => v is >= 0 and <= 10000);
        if (written)
        {
            Cache.TriggerDelay = delay;
        }
    }

    /// <summary>
    /// 设置采集模式
    /// </summary>
    /// <param name="mode">期望采集模式</param>
    public async Task SetAcquisitionModeAsync(AcquisitionMode mode)
    {
        // No validator is applied. The domain value is mapped through ToMv in SetAsync and then
        // dispatched by the type ToMv returns.
        var written = await SetAsync(
            key: "AcquisitionMode",
            value: mode,
            name: "采集模式");
        if (written)
        {
            Cache.AcquisitionMode = mode;
        }
    }

    /// <summary>
    /// 设置像素格式
    /// </summary>
    /// <param name="type">期望像素格式</param>
    public async Task SetPixelTypeAsync(PixelType type)
    {
        var written = await SetAsync(
            key: "PixelFormat",
            value: type,
            name: "像素格式");
        if (written)
        {
            Cache.PixelType = type;
        }
    }

    /// <summary>
    /// 设置自动曝光
    /// </summary>
    /// <param name="mode">期望自动曝光</param>
    public async Task SetExposureAutoModeAsync(ExposureAutoMode mode)
    {
        var written = await SetAsync(
            key: "ExposureAuto",
            value: mode,
            name: "自动曝光模式");
        if (written)
        {
            Cache.ExposureAutoMode = mode;
        }
    }

    /// <summary>
    /// 设置触发模式
    /// </summary>
    /// <param name="mode">期望触发模式</param>
    public async Task SetTriggerModeAsync(TriggerMode mode)
    {
        // Other setters gate on this node, so changing it decides whether later polarity, filter
        // and delay writes take effect.
        var written = await SetAsync(
            key: "TriggerMode",
            value: mode,
            name: "触发模式");
        if (written)
        {
            Cache.TriggerMode = mode;
        }
    }

    /// <summary>
    /// 设置触发源
    /// </summary>
    /// <param name="source">期望触发源</param>
    public async Task SetTriggerSourceAsync(TriggerSource source)
    {
        // The source is written without a range check and without any gating read.
        var written = await SetAsync("TriggerSource", source, "触发源");
        if (written)
        {
            Cache.TriggerSource = source;
        }
        try
        {
            // Keeps the counter's event source on the same symbol as the trigger, using the domain
            // value's Code. This runs even if the trigger source write failed, and any exception
            // is logged as a warning.
            await SetEnumValueByStringAsync("CounterEventSource", source.Code);
        }
        catch (Exception exception)
        {
            Logger.Warning($"同步相机 {cameraId} 计数器源失败（可能不支持）：{exception.Message}");
        }
    }

    /// <summary>
    /// 设置帧率控制开关
    /// </summary>
    /// <param name="enable">是否开启</param>
    public async Task SetAcquisitionFrameRateEnableAsync(bool enable)
    {
        // The write result is not checked, and no Cache field exists for this switch.
        // SetAcquisitionFrameRateAsync reads the node back instead.
        await SetAsync("AcquisitionFrameRateEnable", enable, "帧率控制");
    }

    /// <summary>
    /// 设置帧率
    /// </summary>
    /// <param name="frameRate">期望帧率</param>
    public async Task SetAcquisitionFrameRateAsync(double frameRate)
    {
        // A failed read returns false, so the frame rate is then left unchanged.
        var enableFrameRate = await GetAcquisitionFrameRateEnableAsync();
        if (!enableFrameRate) return;
        var written = await SetAsync(
            key: "AcquisitionFrameRate",
            value: frameRate,
            name: "帧率");
        if (written)
        {
            Cache.AcquisitionFrameRate = frameRate;
        }
    }

    /// <summary>
    /// 设置相机的最大包大小
    /// </summary>
    /// <param name="size">期望包大小</param>
    public async Task SetPacketSizeAsync(int size)
    {
        var written = await SetAsync(
            key: "GevSCPSPacketSize",
            value: size,
            name: "网络包大小");
        if (written)
        {
            Cache.PackageSize = size;
        }
    }

    /// <summary>
    /// 设置心跳超时
    /// </summary>
    /// <param name="timeout">心跳超时</param>
    public async Task SetHeartbeatTimeoutAsync(int timeout)
    {
        // Out-of-range values are replaced rather than rejected. For example, 40000 or -1 both
        // become 5000, while 0 and 30000 pass as given.
        if (timeout is < 0 or > 30000)
        {
            timeout = 5000;
        }
        var written = await SetAsync(
            key: "GevHeartbeatTimeout",
            value: timeout,
            name: "心跳超时时间");
        if (written)
        {
            Cache.HeartbeatTimeout = timeout;
        }
    }
    #endregion

    #region 读取函数

    /// <summary>
    /// 读取相机参数信息
    /// </summary>
    public async Task<CameraParameter> ReadAllParametersAsync()
    {
        // Reads run one after another, and each getter also refreshes its Cache field. The
        // trigger-dependent getters each read TriggerMode again. Failed reads leave 0 or null in
        // the result instead of throwing.
        var cameraParameter = new CameraParameter
        {
            AcquisitionFrameRate = await GetAcquisitionFrameRateAsync(),
            Snr = await GetSnrAsync(),
            ExposureTime = await GetExposureTimeAsync(),
            Gain = await GetGainAsync(),
            TriggerMode = await GetTriggerModeAsync(),
            TriggerPolarity = await GetTriggerPolarityAsync(),
            TriggerFilter = await GetTriggerFilterAsync(),
            TriggerDelay = await GetTriggerDelayAsync(),
            ExposureAutoMode = await GetExposureAutoModeAsync(),
            TriggerSource = await GetTriggerSourceAsync(),
            PixelType = await GetPixelTypeAsync(),
            AcquisitionMode = await GetAcquisitionModeAsync(),
            PackageSize = await GetPacketSizeAsync(),
            HeartbeatTimeout = await GetHeartbeatTimeoutAsync()
        };

        Logger.Information($"=========== 相机 {cameraId} 参数信息 ===========\n");
        Logger.Information(cameraParameter.ToDetailString());
        Logger.Information($"====================================");

        return cameraParameter;
    }

    /// <summary>
    /// 读取相机曝光时间
    /// </summary>
    public async Task<long> GetExposureTimeAsync()
        => Cache.ExposureTime = (long)await GetValueAsync<float>("ExposureTime", "曝光时间");

    /// <summary>
    /// 读取相机增益
    /// </summary>
    public async Task<double> GetGainAsync()
        => Cache.Gain = await GetValueAsync<float>("Gain", "增益");

    /// <summary>
    /// 读取相机触发沿
    /// </summary>
    public async Task<TriggerPolarity?> GetTriggerPolarityAsync()
    {
        // When trigger mode is not On, the method returns null without touching
        // Cache.TriggerPolarity.
        var triggerMode = await GetTriggerModeAsync();
        if (triggerMode != TriggerMode.On) return null;
        var entry = await GetValueAsync<IEnumEntry>("TriggerPolarity", "触发极性");
        // The entry's numeric value is cast to the SDK polarity enum and mapped with ToRaynova. A
        // failed read gives a null entry and stores null.
        return Cache.TriggerPolarity = entry != null ? ((MV_CAM_TRIGGER_POLARITY_TYPE)entry.Value).ToRaynova() : null;
    }

    public async Task<int> GetTriggerFilterAsync()
    {
        var triggerMode = await GetTriggerModeAsync();
        if (triggerMode != TriggerMode.On)
        {
            // Outside trigger mode the filter is reported and cached as 0 instead of being read.
            return Cache.TriggerFilter = 0;
        }

        // Reading has a side effect: LineSelector is set to Line0 on the camera so that the
        // debouncer value belongs to that line.
        await SetEnumValueByStringAsync("LineSelector", "Line0");
        return Cache.TriggerFilter =
            await GetValueAsync<int>("LineDebouncerTime", "触发器滤波");
    }

    public async Task<int> GetTriggerDelayAsync()
    {
        var triggerMode = await GetTriggerModeAsync();
        // Caches 0 when trigger mode is not On. Otherwise it caches the node's value, or 0 if the
        // read fails.
        return Cache.TriggerDelay = triggerMode != TriggerMode.On
            ? 0
            : await GetValueAsync<int>("TriggerDelay", "触发延时");
    }

    /// <summary>
    /// 读取相机采集模式
    /// </summary>
    public async Task<AcquisitionMode> GetAcquisitionModeAsync()
    {
        var entry = await GetValueAsync<IEnumEntry>("AcquisitionMode", "采集模式");
        // A failed read yields a null entry, so null is stored and returned. The pixel format,
        // trigger mode, trigger source and auto exposure getters follow the same pattern.
        return Cache.AcquisitionMode = entry != null ? ((MV_CAM_ACQUISITION_MODE)(int)entry.Value).ToRaynova() : null;
    }

    /// <summary>
    /// 读取像素格式
    /// </summary>
    public async Task<PixelType> GetPixelTypeAsync()
    {
        var entry = await GetValueAsync<IEnumEntry>("PixelFormat", "像素格式");
        return Cache.PixelType = entry != null ? ((MvGvspPixelType)(int)entry.Value).ToRaynova() : null;
    }

    /// <summary>
    /// 读取触发模式
    /// </summary>
    public async Task<TriggerMode> GetTriggerModeAsync()
    {
        var entry = await GetValueAsync<IEnumEntry>("TriggerMode", "触发模式");
        // The polarity, filter and delay setters and getters call this first, so each costs at
        // least one extra SDK read.
        return Cache.TriggerMode = entry != null ? ((MV_CAM_TRIGGER_MODE)(int)entry.Value).ToRaynova() : null;
    }

    /// <summary>
    /// 读取触发源
    /// </summary>
    public async Task<TriggerSource> GetTriggerSourceAsync()
    {
        var entry = await GetValueAsync<IEnumEntry>("TriggerSource", "触发源");
        return Cache.TriggerSource = entry != null ? ((MV_CAM_TRIGGER_SOURCE)(int)entry.Value).ToRaynova() : null;
    }

    /// <summary>
    /// 获取帧率控制开关
    /// </summary>
    public async Task<bool> GetAcquisitionFrameRateEnableAsync()
    {
        // Not cached. A failed read returns false.
        return await GetValueAsync<bool>(
            "AcquisitionFrameRateEnable",
            "开启采集帧率");
    }

    /// <summary>
    /// 读取相机采集帧率
    /// </summary>
    public async Task<double> GetAcquisitionFrameRateAsync()
        => Cache.AcquisitionFrameRate = await GetValueAsync<double>(
            "AcquisitionFrameRate", "采集帧率");

    /// <summary>
    /// 读取相机信噪比
    /// </summary>
    public async Task<double> GetSnrAsync()
        => Cache.Snr = await GetValueAsync<double>(
            "SNR", "SNR");

    /// <summary>
    /// 读取自动曝光
    /// </summary>
    public async Task<ExposureAutoMode> GetExposureAutoModeAsync()
    {
        var entry = await GetValueAsync<IEnumEntry>("ExposureAuto", "自动曝光");
        return Cache.ExposureAutoMode = entry != null ? ((MV_CAM_EXPOSURE_AUTO_MODE)(int)entry.Value).ToRaynova() : null;
    }

    /// <summary>
    /// 读取宽度
    /// </summary>
    public async Task<int> GetWidthAsync()
        => Cache.Width = await GetValueAsync<int>(
            "Width", "传感器宽度");

    /// <summary>
    /// 读取高度
    /// </summary>
    public async Task<int> GetHeightAsync()
        => Cache.Height = await GetValueAsync<int>(
            "Height", "传感器高度");

    /// <summary>
    /// 读取相机最大包大小
    /// </summary>
    public async Task<int> GetPacketSizeAsync()
        => Cache.PackageSize = await GetValueAsync<int>(
            "GevSCPSPacketSize", "传输包大小");

    /// <summary>
    /// 读取心跳超时
    /// </summary>
    public async Task<int> GetHeartbeatTimeoutAsync()
        => Cache.HeartbeatTimeout = await GetValueAsync<int>(
            "GevHeartbeatTimeout", "心跳超时时间");

    #endregion

    #region Command 命令函数

    /// <summary>
    /// 执行软触发一次
    /// </summary>
    public async Task TriggerSoftwareAsync()
        => await SetCommandAsync("TriggerSoftware");

    /// <summary>
    /// 设置开始采集
    /// </summary>
    public async Task SetAcquisitionStartAsync()
        => await SetCommandAsync("AcquisitionStart");

    /// <summary>
    /// 设置停止采集
    /// </summary>
    public async Task SetAcquisitionStopAsync()
        => await SetCommandAsync("AcquisitionStop");

    /// <summary>
    /// 初始化帧计数器（设置为软件控制模式）
    /// </summary>
    public async Task InitFrameCounterAsync()
    {
        try
        {
            // Counter0 is selected first so that the following counter nodes apply to it.
            await SetEnumValueByStringAsync("CounterSelector", "Counter0");
            // The reset source must be Software before ResetFrameCounterAsync runs, because that
            // method checks it and otherwise declines to reset. Enum writes only log rejections,
            // so a refused write shows up there as a warning, not here as an exception.
            await SetEnumValueByStringAsync("CounterResetSource", "Software");
            await ResetFrameCounterAsync();
            Logger.Information($"相机 {cameraId}: 初始化帧计数器完成");
        }
        catch (Exception)
        {
            Logger.Error($"相机 {cameraId}: 初始化帧计数器失败");
            // Rethrows after logging, so callers still see the original exception.
            throw;
        }
    }

    /// <summary>
    /// 重置帧计数器（软件控制模式下使用）
    /// </summary>
    public async Task ResetFrameCounterAsync()
    {
        try
        {
            // A failed read returns an empty string, which also fails the check below. An
            // unreadable node therefore leads to a warning rather than an exception.
            var resetSource = await GetEnumValueAsStringAsync("CounterResetSource");
            if (resetSource != "Software")
            {
                Logger.Warning($"相机 {cameraId}: CounterResetSource 不是 Software，无法复位计数器");
                return;
            }
            // A non-OK return from the reset command throws InvalidOperationException, which is
            // logged and rethrown.
            await SetCommandAsync("CounterReset");
            Logger.Debug($"重置相机 {cameraId} 计数器成功");
        }
        catch (Exception)
        {
            Logger.Error($"重置相机 {cameraId} 计数器失败");
            throw;
        }
    }

    #endregion

    #region 底层函数

    public async Task<bool> SetValueAsync(string key, object? value = null, string name = "")
    {
        // The semaphore is held until finally, so at most one write through this method runs at a
        // time. The wait has no timeout or cancellation.
        await _asyncLock.WaitAsync();
        try
        {
            // A null value is treated as a command node and executed instead of written.
            if (value == null)
            {
                await SetCommandAsync(key);
            }
            else
            {
                switch (value)
                {
                    // Any boxed CLR enum, including SDK enums returned by ToMv, is written as its
                    // underlying number.
                    case Enum enumValue:
                        await SetEnumValueAsync(key, Convert.ToUInt32(enumValue));
                        break;
                    // All three integer types go to the same integer node setter, widened to long.
                    case uint uintValue:
                        await SetIntValueAsync(key, uintValue);
                        break;
                    case int intValue:
                        await SetIntValueAsync(key, intValue);
                        break;
                    case long longValue:
                        await SetIntValueAsync(key, longValue);
                        break;
                    case float floatValue:
                        await SetFloatValueAsync(key, floatValue);
                        break;
                    // Doubles are narrowed to float, so values beyond float precision are rounded.
                    case double doubleValue:
                        await SetFloatValueAsync(key, (float)doubleValue);
                        break;
                    case bool boolValue:
                        await SetBoolValueAsync(key, boolValue);
                        break;
                    case string stringValue:
                        await SetStringValueAsync(key, stringValue);
                        break;
                    // Domain enum classes not mapped by SetAsync are written by their symbolic
                    // Code.
                    case BaseEnum baseEnum:
                        await SetEnumValueByStringAsync(key, baseEnum.Code);
                        break;
                }
            }

            // Reached for every type, including one that matches no case and so writes nothing.
            // Enum writes also land here when the SDK rejects them, because those helpers log
            // instead of throwing.
            return true;
        }
        catch (Exception e)
        {
            // Any exception from the typed helpers is logged with the display name and becomes
            // false. This includes the InvalidOperationException raised for a non-OK return code.
            Logger.Error($"设置相机{cameraId}的 {name} 失败：{e.Message}");
            return false;
        }
        finally
        {
            _asyncLock.Release();
        }
    }
    
    /// <summary>
    /// Uvc 相机等存在节点延迟可写问题
    /// </summary>
    public async Task<bool> WaitNodeWritableAsync(string key, Func<Task<object?>> getCurrentValue)
    {
        // Makes up to 20 attempts 20 ms apart, so roughly 400 ms of waiting plus the time of the
        // calls before giving up.
        for (int i = 0; i < 20; i++)
        {
            // Reads the node's current value through the caller's delegate and writes that value
            // back as the probe. A null read counts as a failed attempt.
            var currentValue = await getCurrentValue();
            if (currentValue != null && await TryWriteNodeAsync(key, currentValue))
            {
                return true;
            }
            await Task.Delay(20);
        }

        return false;
    }

    private async Task<bool> TryWriteNodeAsync(string key, object currentValue)
    {
        try
        {
            // Uses an always-true validator so the probe is never rejected locally. SetAsync still
            // maps domain types with ToMv, as for a normal write.
            return await SetAsync(key, currentValue, $"{key} 写可用性检测", _ => true);
        }
        catch
        {
            // Turns any exception that escapes SetAsync into a failed attempt so the retry loop
            // keeps going.
            return false;
        }
    }

    /// <summary>
    /// Runs the blocking SDK call on the thread pool. A non-OK code becomes an
    /// InvalidOperationException carrying the SDK's error text, which SetValueAsync catches. The
    /// float, bool and string setters below follow the same pattern.
    /// </summary>
    private Task SetIntValueAsync(string key, long value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetIntValue(key, value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }
        });
    }

    private Task SetFloatValueAsync(string key, float value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetFloatValue(key, value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }
        });
    }

    private Task SetBoolValueAsync(string key, bool value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetBoolValue(key, value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }
        });
    }

    private Task SetStringValueAsync(string key, string value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetStringValue(key, value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }
        });
    }

    /// <summary>
    /// Unlike the typed setters, this never throws for a non-OK return code. Codes matched by
    /// ShouldIgnoreParameterError are logged as an unsupported parameter, and all others as a
    /// failed write. Callers that wrap it in try/catch therefore only see exceptions raised by the
    /// calls inside it.
    /// </summary>
    private Task SetEnumValueByStringAsync(string key, string value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetEnumValueByString(key, value);
            if (ret == HikReturnCode.Ok.Value) return;

            if (ShouldIgnoreParameterError(ret))
            {
                Logger.Warning($"相机 {cameraId}: 不支持枚举参数 {key}={value}");
                return;
            }

            Logger.Warning($"相机 {cameraId}: SetEnumValueByString 失败 key={key}, value={value}, ret={HikReturnCode.ToErrorMessage(ret)}");
        });
    }

    /// <summary>
    /// Handles return codes the same way as SetEnumValueByStringAsync, but writes the numeric
    /// value. SetValueAsync uses it for boxed CLR enums.
    /// </summary>
    private Task SetEnumValueAsync(string key, uint value)
    {
        return Task.Run(() =>
        {
            var ret = parameters.SetEnumValue(key, value);
            if (ret == HikReturnCode.Ok.Value) return;

            if (ShouldIgnoreParameterError(ret))
            {
                Logger.Warning($"相机 {cameraId}: 不支持枚举参数 {key}");
                return;
            }

            Logger.Warning($"相机 {cameraId}: SetEnumValue 失败 key={key}, ret={HikReturnCode.ToErrorMessage(ret)}");
        });
    }

    /// <summary>
    /// Public and not under the lock, so a command can run alongside a write. A non-OK code throws
    /// InvalidOperationException to the caller.
    /// </summary>
    public async Task SetCommandAsync(string key)
    {
        await Task.Run(() =>
        {
            var ret = parameters.SetCommandValue(key);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }
        });
    }

    private async Task<bool> SetAsync<T>(string key, T value, string name, Func<T, bool>? validator = null)
    {
        // A rejected value returns false without logging or touching the camera.
        if (validator != null && !validator(value)) return false;
        // Domain types are converted to their SDK representation. Any other value, including null
        // for a command, passes through unchanged.
        object? sdkValue = value switch
        {
            TriggerPolarity trigger => trigger.ToMv(),
            AcquisitionMode acquisition => acquisition.ToMv(),
            PixelType pixel => pixel.ToMv(),
            ShutterMode shutter => shutter.ToMv(),
            ExposureAutoMode exposure => exposure.ToMv(),
            TriggerMode mode => mode.ToMv(),
            TriggerSource source => source.ToMv(),
            GrabStrategy grabStrategy => grabStrategy.ToMv(),
            _ => value
        };
        return await SetValueAsync(key, sdkValue, name);
    }

    public async Task<T?> GetValueAsync<T>(string key, string name)
    {
        try
        {
            // Each branch reads the node kind that matches T. Long, int and short all use the
            // integer reader, which already narrows to int, so a long read stays within the int
            // range and short narrows further.
            if (typeof(T) == typeof(long))
            {
                var value = await GetIntValueAsync(key);
                return (T)(object)(long)value;
            }

            if (typeof(T) == typeof(int))
            {
                var value = await GetIntValueAsync(key);
                return (T)(object)value;
            }

            if (typeof(T) == typeof(short))
            {
                var value = await GetIntValueAsync(key);
                return (T)(object)(short)value;
            }

            if (typeof(T) == typeof(float))
            {
                var value = await GetFloatValueAsync(key);
                return (T)(object)value;
            }

            // Doubles come from the float node, so they carry only float precision.
            if (typeof(T) == typeof(double))
            {
                var value = await GetFloatValueAsync(key);
                return (T)(object)(double)value;
            }

            if (typeof(T) == typeof(bool))
            {
                var value = await GetBoolValueAsync(key);
                return (T)(object)value;
            }

            if (typeof(T) == typeof(string))
            {
                var value = await GetStringValueAsync(key);
                return (T)(object)value;
            }

            if (typeof(T) == typeof(IEnumEntry))
            {
                var value = await GetEnumValueAsync(key);
                return (T)(object)value;
            }

            // An unsupported T lands in the catch below, so it is logged and yields the default
            // instead of propagating.
            throw new NotSupportedException($"不支持的类型 {typeof(T)}");
        }
        catch (Exception e)
        {
            Logger.Error($"读取相机 {cameraId}的{name} 失败：{e.Message}");
        }

        // Failures return default(T): 0 for numbers, false for bool, and null for strings and enum
        // entries.
        return default;
    }

    private Task<int> GetIntValueAsync(string key)
    {
        return Task.Run(() =>
        {
            var ret = parameters.GetIntValue(key, out var value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }

            // The current value is cast to int, and GetValueAsync converts from there to the
            // requested integer type.
            return (int)value.CurValue;
        });
    }

    private Task<float> GetFloatValueAsync(string key)
    {
        return Task.Run(() =>
        {
            var ret = parameters.GetFloatValue(key, out var value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }

            return value.CurValue;
        });
    }

    private Task<bool> GetBoolValueAsync(string key)
    {
        return Task.Run(() =>
        {
            var ret = parameters.GetBoolValue(key, out var value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }

            return value;
        });
    }

    private Task<string> GetStringValueAsync(string key)
    {
        return Task.Run(() =>
        {
            var ret = parameters.GetStringValue(key, out var value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }

            return value.CurValue;
        });
    }

    private Task<IEnumEntry> GetEnumValueAsync(string key)
    {
        return Task.Run(() =>
        {
            var ret = parameters.GetEnumValue(key, out var value);
            if (ret != HikReturnCode.Ok.Value)
            {
                throw new InvalidOperationException(HikReturnCode.ToErrorMessage(ret));
            }

            // Returns the current entry, and GetValueAsync turns a failure here into null.
            return value.CurEnumEntry;
        });
    }

    /// <summary>
    /// Unlike the readers above, this never throws. A non-OK code is logged as a warning and an
    /// exception as an error, and both return an empty string.
    /// </summary>
    private Task<string> GetEnumValueAsStringAsync(string key, string name = "")
    {
        return Task.Run(() =>
        {
            try
            {
                var ret = parameters.GetEnumValue(key, out var value);
                if (ret == HikReturnCode.Ok.Value)
                {
                    // Returns the symbolic name rather than the number, which is what
                    // ResetFrameCounterAsync compares with "Software".
                    return value.CurEnumEntry.Symbolic;
                }

                Logger.Warning($"读取相机 {cameraId} 的枚举节点 {key}({name}) 失败: {HikReturnCode.ToErrorMessage(ret)}");
                return string.Empty;
            }
            catch (Exception)
            {
                Logger.Error($"读取相机 {cameraId} 的枚举节点 {key}({name}) 异常");
                return string.Empty;
            }
        });
    }

    #endregion
}
