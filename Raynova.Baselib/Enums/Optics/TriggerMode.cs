/*
 * Holds the trigger mode switch as BaseEnum instances: Off with value 0, On with value 1.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 触发模式
/// </summary>
public class TriggerMode : BaseEnum
{
    public static readonly TriggerMode Off = new("Off", 0, "关闭");
    public static readonly TriggerMode On = new("On", 1, "开启");

    private TriggerMode(string code, int value, string desc) : base(code, value, desc) { }
}
