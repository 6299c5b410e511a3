// Stand-in for the Hikrobot camera SDK (MvCameraControl): the camera's frames are the PNG files of
// its folder, in name order, repeated, delivered as Mono8 with brightness = pixel × exposure / 10000 µs
// (clipped at 255). Trigger off: frames at the set frame rate while grabbing; trigger source
// Software: one frame per TriggerSoftware; a line trigger never fires here.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace MvCameraControl;

/// <summary>
/// 文件夹相机的取流器；帧在单独的取流线程上产生并回调，回调不会重叠
/// </summary>
internal sealed class SimStreamGrabber(SimDevice device) : IStreamGrabber
{
    /// <summary>
    /// 帧率控制关闭时的帧率（fps）
    /// </summary>
    private const double MaxFrameRate = 30;

    private readonly object _sync = new();
    private readonly LinkedList<SimFrameOut> _buffer = new();
    private readonly HashSet<SimFrameOut> _handedOut = [];
    private readonly Dictionary<string, Frame?> _decoded = new();
    private readonly SemaphoreSlim _bufferSignal = new(0);
    private uint _imageNodeNum = 8;
    private uint _outputQueueSize = 1;
    private StreamGrabStrategy _strategy = StreamGrabStrategy.OneByOne;
    private Thread? _thread;
    private ManualResetEventSlim _stop = new(true);
    private SemaphoreSlim _triggers = new(0);
    private volatile bool _acquiring;
    private string[] _files = [];
    private long _fileIndex;
    private uint _frameCount;
    private uint _triggerCount;

    public event EventHandler<FrameGrabbedEventArgs>? FrameGrabedEvent;
    public event EventHandler<StreamExceptionEventArgs>? StreamExceptionEvent;

    private bool IsGrabbing => _thread != null;

    /// <summary>
    /// 文件夹里按名称排序的 PNG 文件
    /// </summary>
    private static string[] FrameFiles(string folder) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder)
            .Where(f => string.Equals(Path.GetExtension(f), ".png", StringComparison.OrdinalIgnoreCase))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToArray()
        : [];

    /// <summary>
    /// 第一帧的尺寸，没有可读的帧时为 0
    /// </summary>
    public static (int width, int height) FirstFrameSize(string folder)
    {
        try
        {
            var first = FrameFiles(folder).FirstOrDefault();
            if (first == null)
                return (0, 0);
            var info = Image.Identify(first);
            return info == null ? (0, 0) : (info.Width, info.Height);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// 一个帧文件解出的灰度像素及其直方图；读不出的文件记为 null
    /// </summary>
    private sealed record Frame(byte[] Pixels, int Width, int Height, long[] Histogram);

    /// <summary>
    /// 重新列出帧文件，解出尚未解过的（打开设备与开始取流时调用，取流中不再读盘）
    /// </summary>
    public void LoadFrames()
    {
        var files = FrameFiles(device.Info.Folder);
        lock (_decoded)
        {
            foreach (var file in files.Where(f => !_decoded.ContainsKey(f)))
            {
                try
                {
                    using var png = Image.Load<L8>(file);
                    var pixels = new byte[png.Width * png.Height];
                    png.CopyPixelDataTo(pixels);
                    var histogram = new long[256];
                    foreach (var p in pixels)
                        histogram[p]++;
                    _decoded[file] = new Frame(pixels, png.Width, png.Height, histogram);
                }
                catch (Exception)
                {
                    _decoded[file] = null;
                }
            }
        }

        _files = files;
    }

    public int SetImageNodeNum(uint num)
    {
        if (!device.IsConnected)
            return ErrorCode.CallOrder;
        if (num == 0)
            return ErrorCode.Parameter;
        _imageNodeNum = num;
        return ErrorCode.Ok;
    }

    public int SetOutputQueueSize(uint size)
    {
        if (!device.IsConnected)
            return ErrorCode.CallOrder;
        if (size == 0)
            return ErrorCode.Parameter;
        _outputQueueSize = size;
        return ErrorCode.Ok;
    }

    public int GetValidImageNum(out uint num)
    {
        lock (_sync)
            num = (uint)_buffer.Count;
        return device.IsConnected ? ErrorCode.Ok : ErrorCode.CallOrder;
    }

    public int StartGrabbing() => StartGrabbing(StreamGrabStrategy.OneByOne);

    public int StartGrabbing(StreamGrabStrategy strategy)
    {
        lock (_sync)
        {
            if (!device.IsConnected || IsGrabbing)
                return ErrorCode.CallOrder;

            _strategy = strategy;
            LoadFrames();
            _frameCount = 0;
            _triggerCount = 0;
            _acquiring = true;
            _stop = new ManualResetEventSlim(false);
            _triggers = new SemaphoreSlim(0);
            _thread = new Thread(GrabLoop) { IsBackground = true, Name = $"MvSim {device.Info.SerialNumber}" };
            _thread.Start();
            return ErrorCode.Ok;
        }
    }

    public int StopGrabbing()
    {
        Thread? thread;
        lock (_sync)
        {
            thread = _thread;
            if (thread == null)
                return ErrorCode.CallOrder;
            _stop.Set();
            _thread = null;
        }

        if (thread != Thread.CurrentThread)
            thread.Join(3000);
        return ErrorCode.Ok;
    }

    /// <summary>
    /// 软触发：只在取流中且触发模式开、触发源为 Software 时有效
    /// </summary>
    public int TriggerSoftware()
    {
        lock (_sync)
        {
            if (!IsGrabbing || device.Nodes.GetSymbolic("TriggerMode") != "On" ||
                device.Nodes.GetSymbolic("TriggerSource") != "Software")
                return ErrorCode.Precondition;
            _triggers.Release();
            return ErrorCode.Ok;
        }
    }

    /// <summary>
    /// AcquisitionStart / AcquisitionStop：停采期间不出帧
    /// </summary>
    public void SetAcquiring(bool acquiring) => _acquiring = acquiring;

    public int GetImageBuffer(uint timeoutMs, out IFrameOut frame)
    {
        frame = null!;
        if (!device.IsConnected || !IsGrabbing)
            return ErrorCode.CallOrder;

        if (_strategy == StreamGrabStrategy.UpcomingImage)
            ClearImageBuffer();

        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            lock (_sync)
            {
                if (_buffer.Count > 0)
                {
                    var next = _buffer.First!.Value;
                    _buffer.RemoveFirst();
                    _handedOut.Add(next);
                    frame = next;
                    return ErrorCode.Ok;
                }
            }

            var left = deadline - Environment.TickCount64;
            if (left <= 0 || !_bufferSignal.Wait((int)left))
                return ErrorCode.NoData;
        }
    }

    public int FreeImageBuffer(IFrameOut frame)
    {
        lock (_sync)
            return frame is SimFrameOut sim && _handedOut.Remove(sim) ? ErrorCode.Ok : ErrorCode.Parameter;
    }

    public int ClearImageBuffer()
    {
        if (!device.IsConnected)
            return ErrorCode.CallOrder;
        lock (_sync)
            _buffer.Clear();

        return ErrorCode.Ok;
    }

    private void GrabLoop()
    {
        var stop = _stop;
        var triggers = _triggers;
        var next = Environment.TickCount64;
        while (!stop.IsSet)
        {
            var triggerOn = device.Nodes.GetSymbolic("TriggerMode") == "On";
            if (!triggerOn)
            {
                // 第一帧立即出，之后按帧率
                var wait = next - Environment.TickCount64;
                if (wait > 0 && stop.Wait((int)wait))
                    break;
                if (_acquiring)
                    Produce(0);
                // With frame-rate control off, this stub paces frames at a fixed 30 fps, whereas a
                // real camera's rate then follows from its exposure and link rather than a
                // constant.
                var rate = device.Nodes.Get<bool>("AcquisitionFrameRateEnable")
                    ? device.Nodes.Get<float>("AcquisitionFrameRate")
                    : MaxFrameRate;
                next = Math.Max(next + (long)(1000 / Math.Max(rate, 0.1)), Environment.TickCount64);
            }
            else if (device.Nodes.GetSymbolic("TriggerSource") == "Software")
            {
                if (triggers.Wait(20))
                {
                    _triggerCount++;
                    if (_acquiring)
                        Produce(_triggerCount);
                }
                next = Environment.TickCount64;
            }
            else
            {
                // 线路触发在这里不会到来
                stop.Wait(20);
                next = Environment.TickCount64;
            }
        }
    }

    /// <summary>
    /// 产生下一帧：按曝光换算亮度，回调后放入主动取流缓存
    /// </summary>
    private void Produce(uint triggerIndex)
    {
        if (_files.Length == 0)
            return;

        var file = _files[_fileIndex++ % _files.Length];
        Frame? source;
        lock (_decoded)
            source = _decoded[file];
        if (source == null)
        {
            StreamExceptionEvent?.Invoke(this, new StreamExceptionEventArgs(StreamExceptionType.AbnormalImage));
            return;
        }

        // 亮度查表：lut[v] = min(255, v × 曝光 / 10000)
        var exposure = device.Nodes.Get<float>("ExposureTime");
        var lut = new byte[256];
        long sum = 0;
        for (var v = 0; v < 256; v++)
        {
            lut[v] = (byte)Math.Min(255, v * (double)exposure / 10000);
            sum += lut[v] * source.Histogram[v];
        }

        var data = SimImage.AllocatePinned(source.Pixels.Length);
        for (var i = 0; i < data.Length; i++)
            data[i] = lut[source.Pixels[i]];

        var frame = new SimFrameOut
        {
            FrameNum = device.NextFrameNum(),
            DevTimeStamp = device.DeviceClock,
            HostTimeStamp = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / 10,
            Gain = device.Nodes.Get<float>("Gain"),
            ExposureTime = exposure,
            AverageBrightness = data.Length == 0 ? 0 : (uint)(sum / data.Length),
            FrameCount = ++_frameCount,
            TriggerIndex = triggerIndex,
            Image = new SimImage(data, (uint)source.Width, (uint)source.Height)
        };

        try
        {
            FrameGrabedEvent?.Invoke(this, new FrameGrabbedEventArgs(frame));
        }
        catch (Exception)
        {
            // 回调里的异常不影响取流
        }

        var overflow = false;
        lock (_sync)
        {
            var pulled = frame.Copy();
            pulled.Owner = this;
            _buffer.AddLast(pulled);
            var capacity = _strategy switch
            {
                StreamGrabStrategy.LatestImagesOnly => 1u,
                StreamGrabStrategy.LatestImages => _outputQueueSize,
                _ => _imageNodeNum
            };
            while (_buffer.Count > capacity)
            {
                _buffer.RemoveFirst();
                overflow = _strategy == StreamGrabStrategy.OneByOne;
            }
        }

        _bufferSignal.Release();
        if (overflow)
            StreamExceptionEvent?.Invoke(this, new StreamExceptionEventArgs(StreamExceptionType.ListOverflow));
    }
}
