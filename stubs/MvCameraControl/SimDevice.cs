// Stand-in for the Hikrobot camera SDK (MvCameraControl): one camera, backed by a folder of PNG files.
using System.Diagnostics;

namespace MvCameraControl;

/// <summary>
/// 文件夹相机：打开后可读写参数、取流；同一序列号同时只能被一个实例打开
/// </summary>
internal sealed class SimDevice : IGigEDevice
{
    private static readonly Dictionary<string, SimDevice> Holders = new();

    /// <summary>
    /// 这台相机支持的事件
    /// </summary>
    private static readonly string[] EventNames = ["ExposureStart", "ExposureEnd", "FrameStart", "FrameEnd"];

    private readonly Stopwatch _clock = new();
    private readonly SimStreamGrabber _grabber;
    private readonly NodeMap _nodes;
    private bool _isOpen;
    private bool _disposed;
    private uint _upgradeProcess;
    private long _frameCounter;

    public SimDevice(SimDeviceInfo info)
    {
        Info = info;
        _nodes = new NodeMap(this);
        _grabber = new SimStreamGrabber(this);
    }

    public SimDeviceInfo Info { get; }
    public NodeMap Nodes => _nodes;
    public bool IsConnected => _isOpen;
    public IStreamGrabber StreamGrabber => _grabber;
    public IParameters Parameters => _nodes;

    /// <summary>
    /// 设备时钟（ns，自打开起）
    /// </summary>
    public ulong DeviceClock => (ulong)(_clock.Elapsed.Ticks * 100);

    public static bool IsHeld(string serialNumber)
    {
        lock (Holders)
            return Holders.ContainsKey(serialNumber);
    }

    /// <summary>
    /// 下一帧的帧号（帧计数器加一）
    /// </summary>
    public uint NextFrameNum() => (uint)Interlocked.Increment(ref _frameCounter);

    /// <summary>
    /// 帧计数器归零（CounterReset 命令）
    /// </summary>
    public void ResetFrameCounter() => Interlocked.Exchange(ref _frameCounter, 0);

    public int Open(DeviceAccessMode accessMode)
    {
        if (_disposed || !Directory.Exists(Info.Folder))
            return ErrorCode.Handle;
        if (!SDKSystem.IsInitialized || _isOpen)
            return ErrorCode.CallOrder;
        if (accessMode == DeviceAccessMode.MV_ACCESS_Undefined)
            return ErrorCode.Parameter;

        if (accessMode != DeviceAccessMode.MV_ACCESS_Monitor)
        {
            lock (Holders)
            {
                if (!Holders.TryAdd(Info.SerialNumber, this))
                    return ErrorCode.AccessDenied;
            }
        }

        _isOpen = true;
        _clock.Restart();
        _grabber.LoadFrames();
        return ErrorCode.Ok;
    }

    public int Close()
    {
        if (!_isOpen)
            return ErrorCode.CallOrder;

        _grabber.StopGrabbing();
        lock (Holders)
        {
            if (Holders.TryGetValue(Info.SerialNumber, out var holder) && holder == this)
                Holders.Remove(Info.SerialNumber);
        }

        _isOpen = false;
        return ErrorCode.Ok;
    }

    public int EventNotificationOn(string eventName) => SetEvent(eventName, true);

    public int EventNotificationOff(string eventName) => SetEvent(eventName, false);

    private int SetEvent(string eventName, bool on)
    {
        if (!_isOpen)
            return ErrorCode.CallOrder;
        return EventNames.Contains(eventName) ? ErrorCode.Ok : ErrorCode.NodeAccess;
    }

    /// <summary>
    /// Upgrading in this stub only reads the file to its end and sets progress to 100; the Hikrobot
    /// SDK sends the firmware to the camera.
    /// </summary>
    public int LocalUpgrade(string filePath)
    {
        if (!_isOpen)
            return ErrorCode.CallOrder;
        if (!File.Exists(filePath))
            return ErrorCode.Parameter;

        // 读完升级包即升级完成，进度随读取推进
        _upgradeProcess = 0;
        using var stream = File.OpenRead(filePath);
        var buffer = new byte[64 * 1024];
        long read = 0;
        int n;
        while ((n = stream.Read(buffer)) > 0)
        {
            read += n;
            _upgradeProcess = (uint)(read * 100 / stream.Length);
        }

        _upgradeProcess = 100;
        return ErrorCode.Ok;
    }

    public int GetUpgradeProcess(out uint process)
    {
        process = _upgradeProcess;
        return _isOpen ? ErrorCode.Ok : ErrorCode.CallOrder;
    }

    /// <summary>
    /// The optimal packet size is a fixed 1500 in this stub, whereas the Hikrobot SDK measures it
    /// on the network path to a GigE camera.
    /// </summary>
    public int GetOptimalPacketSize(out int packetSize)
    {
        packetSize = _isOpen ? 1500 : 0;
        return _isOpen ? ErrorCode.Ok : ErrorCode.CallOrder;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        if (_isOpen)
            Close();
        _disposed = true;
    }
}
