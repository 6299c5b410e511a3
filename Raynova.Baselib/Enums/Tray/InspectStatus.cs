/*
 * Lists the per-hole inspection verdicts as BaseEnum instances: ok 0, not ok 1, empty hole 2 and
 * unknown 3, each created once through the private constructor.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Tray;

/// <summary>
/// 孔位检测结论
/// </summary>
public class InspectStatus : BaseEnum
{
    public static readonly InspectStatus Ok = new("Ok", 0, "合格");

    public static readonly InspectStatus Ng = new("Ng", 1, "不合格");

    public static readonly InspectStatus Empty = new("Empty", 2, "空位");

    public static readonly InspectStatus Unknown = new("Unknown", 3, "未知");

    private InspectStatus(string code, int value, string desc) : base(code, value, desc) { }
}
