// Stand-in for the Hikrobot camera SDK (MvCameraControl): the camera's parameter nodes. Writes are
// kept and read back; the stream grabber reads exposure, trigger and frame rate from here.
namespace MvCameraControl;

/// <summary>
/// 一台相机的参数节点表；设备打开后才可访问
/// </summary>
internal sealed class NodeMap : IParameters
{
    /// <summary>
    /// Only the nodes set up in this constructor exist; any other name gives NodeAccess, whereas a
    /// real camera exposes many more nodes.
    /// </summary>
    private static readonly string[] Lines = ["Line0", "Line1", "Line2", "Line3"];

    private readonly SimDevice _device;
    private readonly Dictionary<string, object> _values = new();
    private readonly Dictionary<string, EnumEntry[]> _enums = new();
    private readonly HashSet<string> _commands = ["TriggerSoftware", "AcquisitionStart", "AcquisitionStop", "CounterReset"];

    public NodeMap(SimDevice device)
    {
        _device = device;
        var (width, height) = SimStreamGrabber.FirstFrameSize(device.Info.Folder);
        _values["Width"] = (long)width;
        _values["Height"] = (long)height;
        _values["GevSCPSPacketSize"] = 1500L;
        _values["GevHeartbeatTimeout"] = 3000L;
        _values["LineDebouncerTime"] = 0L;
        _values["TriggerDelay"] = 0L;
        _values["ExposureTime"] = 10000f;
        _values["Gain"] = 0f;
        _values["SNR"] = 0f;
        _values["AcquisitionFrameRate"] = 10f;
        _values["AcquisitionFrameRateEnable"] = false;

        AddEnum("AcquisitionMode", "Continuous", "SingleFrame", "MultiFrame", "Continuous");
        AddEnum("TriggerMode", "Off", "Off", "On");
        AddEnum("TriggerSource", "Line0", [..Lines, "Software"]);
        AddEnum("TriggerPolarity", "RisingEdge", "RisingEdge", "FallingEdge", "LevelHigh", "LevelLow");
        AddEnum("ExposureAuto", "Off", "Off", "Once", "Continuous");
        AddEnum("LineSelector", "Line0", Lines);
        AddEnum("CounterSelector", "Counter0", "Counter0");
        AddEnum("CounterResetSource", "Off", ["Off", "Software", ..Lines]);
        AddEnum("CounterEventSource", "Off", ["Off", ..Lines, "Software"]);
        AddEnum("CounterTriggerActivation", "RisingEdge", "RisingEdge", "FallingEdge");
        _enums["PixelFormat"] = Enum.GetValues<MvGvspPixelType>()
            .Select(p => new EnumEntry((uint)p, p.ToString()["PixelType_Gvsp_".Length..]))
            .ToArray();
        // PixelFormat can be written to any listed format, yet SimImage frames always report
        // Mono8; a camera delivers the format that was set.
        _values["PixelFormat"] = _enums["PixelFormat"].First(e => e.Symbolic == "Mono8");
    }

    private void AddEnum(string key, string current, params string[] symbolics)
    {
        _enums[key] = symbolics.Select((s, i) => new EnumEntry((uint)i, s)).ToArray();
        _values[key] = _enums[key].First(e => e.Symbolic == current);
    }

    /// <summary>
    /// 当前值（取流线程读取）
    /// </summary>
    public T Get<T>(string key)
    {
        lock (_values)
            return (T)_values[key];
    }

    public string GetSymbolic(string key) => Get<EnumEntry>(key).Symbolic;

    private int Read<T>(string key, out T value)
    {
        value = default!;
        // This stub returns its own code 2 here; the SDK's error codes carry different numbers.
        if (!_device.IsConnected)
            return ErrorCode.CallOrder;
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var current))
                return ErrorCode.NodeAccess;
            if (current is not T typed)
                return ErrorCode.NodeType;
            value = typed;
            return ErrorCode.Ok;
        }
    }

    private int Write<T>(string key, T value) where T : notnull
    {
        if (!_device.IsConnected)
            return ErrorCode.CallOrder;
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var current))
                return ErrorCode.NodeAccess;
            if (current is not T)
                return ErrorCode.NodeType;
            // Any value of the right type is stored as is, with no minimum, maximum or increment
            // check, whereas a GenICam camera rejects out-of-range writes to nodes such as Width
            // or ExposureTime.
            _values[key] = value;
            return ErrorCode.Ok;
        }
    }

    public int GetIntValue(string key, out IIntValue value)
    {
        var ret = Read<long>(key, out var v);
        value = new IntValue(v);
        return ret;
    }

    public int SetIntValue(string key, long value) => Write(key, value);

    public int GetFloatValue(string key, out IFloatValue value)
    {
        var ret = Read<float>(key, out var v);
        value = new FloatValue(v);
        return ret;
    }

    public int SetFloatValue(string key, float value) => Write(key, value);

    public int GetBoolValue(string key, out bool value) => Read(key, out value);

    public int SetBoolValue(string key, bool value) => Write(key, value);

    public int GetStringValue(string key, out IStringValue value)
    {
        var ret = Read<string>(key, out var v);
        value = new StringValue(v);
        return ret;
    }

    public int SetStringValue(string key, string value) =>
        value == null ? ErrorCode.Parameter : Write(key, value);

    public int GetEnumValue(string key, out IEnumValue value)
    {
        var ret = Read<EnumEntry>(key, out var v);
        value = new EnumValue(v);
        return ret;
    }

    public int SetEnumValue(string key, uint value) => SetEnum(key, e => e.Value == value);

    public int SetEnumValueByString(string key, string value) => SetEnum(key, e => e.Symbolic == value);

    private int SetEnum(string key, Func<EnumEntry, bool> match)
    {
        if (!_device.IsConnected)
            return ErrorCode.CallOrder;
        if (!_enums.TryGetValue(key, out var entries))
            return _values.ContainsKey(key) || _commands.Contains(key) ? ErrorCode.NodeType : ErrorCode.NodeAccess;
        var entry = entries.FirstOrDefault(match);
        return entry == null ? ErrorCode.NodeValue : Write(key, entry);
    }

    public int SetCommandValue(string key)
    {
        if (!_device.IsConnected)
            return ErrorCode.CallOrder;
        if (!_commands.Contains(key))
            return _values.ContainsKey(key) ? ErrorCode.NodeType : ErrorCode.NodeAccess;

        var grabber = (SimStreamGrabber)_device.StreamGrabber;
        switch (key)
        {
            case "TriggerSoftware":
                return grabber.TriggerSoftware();
            case "AcquisitionStart":
                grabber.SetAcquiring(true);
                break;
            case "AcquisitionStop":
                grabber.SetAcquiring(false);
                break;
            case "CounterReset":
                _device.ResetFrameCounter();
                break;
        }

        return ErrorCode.Ok;
    }
}
