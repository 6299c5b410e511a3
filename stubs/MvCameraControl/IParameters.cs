// Stand-in for the Hikrobot camera SDK (MvCameraControl): the parameter (GenICam node) interfaces.
namespace MvCameraControl;

/// <summary>
/// 设备参数节点读写；返回 0 为成功
/// </summary>
public interface IParameters
{
    int GetIntValue(string key, out IIntValue value);
    int SetIntValue(string key, long value);
    int GetFloatValue(string key, out IFloatValue value);
    int SetFloatValue(string key, float value);
    int GetBoolValue(string key, out bool value);
    int SetBoolValue(string key, bool value);
    int GetStringValue(string key, out IStringValue value);
    int SetStringValue(string key, string value);
    int GetEnumValue(string key, out IEnumValue value);
    int SetEnumValue(string key, uint value);
    int SetEnumValueByString(string key, string value);

    /// <summary>
    /// 执行命令节点
    /// </summary>
    int SetCommandValue(string key);
}

/// <summary>
/// This stub exposes only CurValue; the SDK's integer and float values also give the node's Min and
/// Max.
/// </summary>
public interface IIntValue
{
    long CurValue { get; }
}

public interface IFloatValue
{
    float CurValue { get; }
}

public interface IStringValue
{
    string CurValue { get; }
}

public interface IEnumValue
{
    IEnumEntry CurEnumEntry { get; }
}

/// <summary>
/// 枚举项：数值与名称
/// </summary>
public interface IEnumEntry
{
    uint Value { get; }
    string Symbolic { get; }
}

internal sealed record IntValue(long CurValue) : IIntValue;

internal sealed record FloatValue(float CurValue) : IFloatValue;

internal sealed record StringValue(string CurValue) : IStringValue;

internal sealed record EnumEntry(uint Value, string Symbolic) : IEnumEntry;

internal sealed record EnumValue(IEnumEntry CurEnumEntry) : IEnumValue;
