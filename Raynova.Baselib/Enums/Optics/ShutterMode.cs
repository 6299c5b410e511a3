/*
 * Lists the two shutter modes, global with value 0 and rolling with value 1, as BaseEnum
 * instances.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 快门模式
/// </summary>
public class ShutterMode : BaseEnum
{
    public static readonly ShutterMode Global = new("Global", 0, "全局快门");
    public static readonly ShutterMode Rolling = new("Rolling", 1, "卷帘快门");

    private ShutterMode(string code, int value, string desc) : base(code, value, desc) { }
}
